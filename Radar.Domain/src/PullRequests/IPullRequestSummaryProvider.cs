/*
 * Names pull request sources and size buckets and fetches open pull request summaries; as Unknown
 * is listed last, a default bucket value is Small.
 */
namespace Radar.Domain.PullRequests;

public enum PullRequestProviderSource
{
    Mock,
    AzureDevOps,
    GitHub,
    Mixed,
    None
}

public enum PullRequestSizeBucket
{
    Small,
    Medium,
    Large,
    Unknown
}

public interface IPullRequestSummaryProvider
{
    Task<IReadOnlyList<PullRequestSummary>> GetOpenPullRequestsAsync(
        PullRequestQuery query,
        CancellationToken cancellationToken);
}
