/*
 * Persists review history: saves entries, loads recent ones or one pull request's up to a count,
 * and sets a run's archived flag, returning a bool outcome.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewHistoryStore
{
    Task SaveAsync(ReviewHistoryEntry entry, CancellationToken cancellationToken);
    Task<IReadOnlyList<ReviewHistoryEntry>> LoadRecentAsync(int count, CancellationToken cancellationToken);
    Task<IReadOnlyList<ReviewHistoryEntry>> LoadForPullRequestAsync(PullRequestRef pullRequest, int count, CancellationToken cancellationToken);
    Task<bool> SetArchivedAsync(string reviewRunId, bool archived, CancellationToken cancellationToken);
}
