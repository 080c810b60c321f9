using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public sealed record ReviewGenerationRequest(
    PullRequestSummary PullRequest,
    string ProviderName,
    string ReviewProfileId,
    bool RefreshContext,
    bool IncludePromptMetadata,
    bool ConfirmExternalProvider,
    ReviewDepth Depth = ReviewDepth.Standard,
    IProgress<ReviewGenerationProgress>? Progress = null,
    ReviewTrigger Trigger = ReviewTrigger.Manual);

/// <summary>
/// Immutable snapshot of review generation progress.
/// </summary>
/// <param name="Stage">Stage of the generation.</param>
/// <param name="RunStatus">Run status at this point.</param>
/// <param name="Message">Short headline.</param>
/// <param name="Detail">Extra detail; may be empty.</param>
/// <param name="OccurredAt">Event timestamp.</param>
/// <param name="ExecutionMode">The review execution mode selected for this run, if known.</param>
/// <param name="ExcludedFiles">Files excluded from review, if any.</param>
public sealed record ReviewGenerationProgress(
    ReviewGenerationStage Stage,
    ReviewRunStatus RunStatus,
    string Message,
    string Detail,
    DateTimeOffset OccurredAt,
    ReviewExecutionMode? ExecutionMode = null,
    IReadOnlyList<string>? ExcludedFiles = null);

public sealed record ReviewGenerationResult(
    bool IsSuccess,
    ReviewRun Run,
    ReviewResult? Review,
    ReviewOutputFile OutputFile,
    IReadOnlyList<ReviewGenerationMessage> Messages,
    string ErrorMessage);

public sealed record ReviewGenerationMessage(
    string Code,
    string Severity,
    string Message,
    string Detail);
