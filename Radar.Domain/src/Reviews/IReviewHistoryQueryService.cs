/*
 * Queries review history through a filter, or for one pull request limited to a count of items.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewHistoryQueryService
{
    Task<IReadOnlyList<ReviewHistoryListItem>> QueryAsync(ReviewHistoryFilter filter, CancellationToken cancellationToken);
    Task<IReadOnlyList<ReviewHistoryListItem>> QueryForPullRequestAsync(PullRequestRef pullRequest, int count, CancellationToken cancellationToken = default);
}
