namespace Radar.Domain.PullRequests;

public interface IPullRequestRefreshService
{
    Task<PullRequestRefreshResult> RefreshAsync(PullRequestQuery query, CancellationToken cancellationToken);
}

public interface ISourceControlPullRequestRefreshProvider
{
    PullRequestProviderSource Source { get; }
    string ProviderName { get; }

    Task<PullRequestRefreshResult> RefreshAsync(
        PullRequestQuery query,
        CancellationToken cancellationToken);
}
