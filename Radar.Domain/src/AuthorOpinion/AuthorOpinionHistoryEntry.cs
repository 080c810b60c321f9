/*
 * Holds one immutable history entry for an author-opinion run, tying the pull request and the
 * provider and model used to the run's outcome, timing and file coverage.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Being a positional record, entries compare by value across every parameter, RecordedAt included;
/// completion time, duration, output path and error details are nullable and may be absent.
/// </summary>
public sealed record AuthorOpinionHistoryEntry(
    string OpinionId,
    string RelatedReviewRunId,
    PullRequestRef PullRequest,
    string PullRequestTitle,
    string RepositoryName,
    int PullRequestId,
    string PullRequestAuthor,
    string SourceProvider,
    string ProviderName,
    string ProviderType,
    string Model,
    bool CodeMayHaveLeftMachine,
    AuthorOpinionFocus Focus,
    ReviewDepth Depth,
    AuthorOpinionReadiness Readiness,
    AuthorOpinionRecommendationCounts RecommendationCounts,
    AuthorOpinionRunStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    TimeSpan? Duration,
    int IncludedFileCount,
    int ExcludedFileCount,
    bool WasContextTruncated,
    string? OutputFilePath,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset RecordedAt);
