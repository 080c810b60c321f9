/*
 * Stores a refresh result and returns a snapshot, or null, under a maximum age.
 */
namespace Radar.Domain.PullRequests;

public interface IPullRequestListSnapshotCache
{
    void Store(PullRequestRefreshResult result);
    PullRequestListSnapshot? TryGet(TimeSpan maxAge);
}
