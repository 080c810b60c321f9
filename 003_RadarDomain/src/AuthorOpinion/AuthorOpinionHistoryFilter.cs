namespace Radar.Domain.AuthorOpinion;

public enum AuthorOpinionHistorySort
{
    NewestFirst = 0,

    OldestFirst = 1,

    ReadinessDescending = 2,

    DiagnosticsDescending = 3
}

/// <summary>
/// Filters for querying Author Opinion history.
/// </summary>
/// <param name="SearchText">Free-text search filter.</param>
/// <param name="RepositoryId">Repository ID filter.</param>
/// <param name="RepositoryName">Repository name filter.</param>
/// <param name="PullRequestId">Pull request ID filter.</param>
/// <param name="ProviderName">AI provider name filter.</param>
/// <param name="Focus">Focus area filter.</param>
/// <param name="Readiness">Readiness level filter.</param>
/// <param name="Status">Run status filter.</param>
/// <param name="OnlyWithAvailableFiles">When true, only show opinions with retained output files.</param>
/// <param name="MaxResults">Maximum number of results to return.</param>
/// <param name="Sort">Sort order for results.</param>
public sealed record AuthorOpinionHistoryFilter(
    string? SearchText = null,
    string? RepositoryId = null,
    string? RepositoryName = null,
    int? PullRequestId = null,
    string? ProviderName = null,
    AuthorOpinionFocus? Focus = null,
    AuthorOpinionReadiness? Readiness = null,
    AuthorOpinionRunStatus? Status = null,
    bool? OnlyWithAvailableFiles = null,
    int MaxResults = 100,
    AuthorOpinionHistorySort Sort = AuthorOpinionHistorySort.NewestFirst);
