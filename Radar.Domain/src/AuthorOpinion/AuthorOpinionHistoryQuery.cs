/*
 * Contracts for author opinion history. A store saves full entries and loads the most recent ones
 * or those for one pull request. A query service returns list items, either matching a filter or
 * scoped to one pull request. The sort enum names the available orderings.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.AuthorOpinion;

public enum AuthorOpinionHistorySort
{
    NewestFirst = 0,
    OldestFirst = 1,
    RepositoryThenNewest = 2,
    PullRequestThenNewest = 3,
    ProviderThenNewest = 4,
    FocusThenNewest = 5,
    ReadinessThenNewest = 6
}

public interface IAuthorOpinionHistoryQueryService
{
    Task<IReadOnlyList<AuthorOpinionHistoryListItem>> QueryAsync(
        AuthorOpinionHistoryFilter filter,
        CancellationToken cancellationToken);

    /// <summary>
    /// The count parameter limits how many items come back for the given pull request.
    /// </summary>
    Task<IReadOnlyList<AuthorOpinionHistoryListItem>> QueryForPullRequestAsync(
        PullRequestRef pullRequest,
        int count,
        CancellationToken cancellationToken);
}

public interface IAuthorOpinionHistoryStore
{
    Task SaveAsync(
        AuthorOpinionHistoryEntry entry,
        CancellationToken cancellationToken);

    /// <summary>
    /// Here count limits how many of the most recent entries are loaded.
    /// </summary>
    Task<IReadOnlyList<AuthorOpinionHistoryEntry>> LoadRecentAsync(
        int count,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<AuthorOpinionHistoryEntry>> LoadForPullRequestAsync(
        PullRequestRef pullRequest,
        int count,
        CancellationToken cancellationToken);
}
