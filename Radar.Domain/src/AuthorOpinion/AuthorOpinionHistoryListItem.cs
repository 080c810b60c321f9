using Radar.Domain.Reviews;

namespace Radar.Domain.AuthorOpinion;

/// <summary>
/// Lightweight list item for Author Opinion history.
/// </summary>
/// <param name="OpinionId">Author opinion ID.</param>
/// <param name="RelatedReviewRunId">Related code review run ID, if any.</param>
/// <param name="RepositoryId">Repository ID.</param>
/// <param name="RepositoryName">Repository name.</param>
/// <param name="PullRequestId">Pull request ID.</param>
/// <param name="PullRequestTitle">Pull request title.</param>
/// <param name="ProviderName">AI provider name.</param>
/// <param name="Model">Model name.</param>
/// <param name="CodeMayHaveLeftMachine">Whether code may have left this machine.</param>
/// <param name="Focus">Focus area of the opinion.</param>
/// <param name="Depth">Analysis depth.</param>
/// <param name="Readiness">Author readiness assessment.</param>
/// <param name="RecommendationCounts">Count of recommendations by category.</param>
/// <param name="Status">Run status.</param>
/// <param name="StartedAt">Run start time.</param>
/// <param name="CompletedAt">Run completion time.</param>
/// <param name="Duration">Total duration.</param>
/// <param name="IncludedFileCount">Number of files included in analysis.</param>
/// <param name="ExcludedFileCount">Number of files excluded from analysis.</param>
/// <param name="OutputFilePath">Path to the retained output file.</param>
/// <param name="FileAvailability">Output file availability status.</param>
/// <param name="ErrorMessage">Error message if the run failed.</param>
public sealed record AuthorOpinionHistoryListItem(
    string OpinionId,
    string? RelatedReviewRunId,
    string RepositoryId,
    string RepositoryName,
    int PullRequestId,
    string PullRequestTitle,
    string ProviderName,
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
    string OutputFilePath,
    ReviewFileAvailability FileAvailability,
    string? ErrorMessage);
