/*
 * Refreshes the pull request list for a query; per-provider refresh providers share that signature
 * and add their source and a provider name.
 */
namespace Radar.Domain.PullRequests;

public interface IPullRequestRefreshService
{
    Task<PullRequestRefreshResult> RefreshAsync(PullRequestQuery query, CancellationToken cancellationToken = default);
}

public interface ISourceControlPullRequestRefreshProvider
{
    PullRequestProviderSource Source { get; }
    string ProviderName { get; }

    Task<PullRequestRefreshResult> RefreshAsync(
        PullRequestQuery query,
        CancellationToken cancellationToken);
}
