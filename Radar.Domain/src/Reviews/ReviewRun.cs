/*
 * Immutable positional record describing one review run of a pull request, with its provider,
 * model, status, timing and error details, and no validation of its own.
 */
using Radar.Domain.PullRequests;


namespace Radar.Domain.Reviews;


/// <summary>
/// Callers may omit the trailing parameters, which default to Standard depth, single-pass
/// execution, a manual trigger and null counts.
/// </summary>
public sealed record ReviewRun(
    string Id,
    PullRequestRef PullRequest,
    string PullRequestTitle,
    string RepositoryName,
    int PullRequestId,
    string ProviderName,
    string ProviderType,
    string Model,
    string ReviewProfileId,
    ReviewRunStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    TimeSpan? Duration,
    bool CodeMayHaveLeftMachine,
    string OutputFilePath,
    string? ErrorCode,
    string? ErrorMessage,
    ReviewDepth Depth = ReviewDepth.Standard,
    ReviewExecutionMode ExecutionMode = ReviewExecutionMode.SinglePass,
    int? EstimatedInputTokens = null,
    int? EstimatedModelCalls = null,
    int? PassCount = null,
    ReviewTrigger Trigger = ReviewTrigger.Manual);
