/*
 * Holds one review run's summary for a history list: repository and pull request, provider and
 * model, status and timing, output file, file counts and error details.
 */
using System;

namespace Radar.Domain.Reviews;

/// <summary>
/// Parameters from Depth on are optional; when omitted, a run is Standard depth, single-pass,
/// manually triggered and not archived, with null estimates, pass count, error code and parse
/// outcome.
/// </summary>
public sealed record ReviewHistoryListItem(
    string ReviewRunId,
    string RepositoryId,
    string RepositoryName,
    int PullRequestId,
    string PullRequestTitle,
    string ReviewProfileId,
    string ProviderName,
    string Model,
    ReviewRunStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    TimeSpan? Duration,
    string OutputFilePath,
    ReviewFileAvailability FileAvailability,
    bool CodeMayHaveLeftMachine,
    int IncludedFileCount,
    int ExcludedFileCount,
    string? ErrorMessage,
    ReviewDepth Depth = ReviewDepth.Standard,
    ReviewExecutionMode ExecutionMode = ReviewExecutionMode.SinglePass,
    int? EstimatedInputTokens = null,
    int? EstimatedModelCalls = null,
    int? PassCount = null,
    bool WasStructuredParseFailure = false,
    string? ErrorCode = null,
    ReviewParseOutcome? ParseOutcome = null,
    ReviewTrigger Trigger = ReviewTrigger.Manual,
    bool IsArchived = false);
