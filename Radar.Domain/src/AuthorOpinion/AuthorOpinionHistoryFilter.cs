/*
 * Criteria for one history query; the page passes null for every nullable member in its unfiltered
 * query and sets only some in its filtered one.
 */
namespace Radar.Domain.AuthorOpinion;

public sealed record AuthorOpinionHistoryFilter(
    string? SearchText,
    string? ProviderName,
    string? RepositoryName,
    int? PullRequestId,
    string? Model,
    AuthorOpinionFocus? Focus,
    AuthorOpinionReadiness? Readiness,
    AuthorOpinionRunStatus? Status,
    bool? FileAvailable,
    int Limit,
    AuthorOpinionHistorySort Sort);
