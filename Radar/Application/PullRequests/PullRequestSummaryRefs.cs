using Radar.Domain.PullRequests;

namespace Radar.Application.PullRequests;

/// <summary>
/// The reference that the context clients read a listed pull request by.
/// </summary>
public static class PullRequestSummaryRefs
{
    public static PullRequestRef ToRef(this PullRequestSummary summary) => new(
        summary.Organization,
        summary.Project,
        summary.RepositoryId,
        summary.RepositoryName,
        summary.PullRequestId,
        summary.Source,
        summary.SourceProviderName,
        summary.RepositoryOwner ?? summary.Organization,
        summary.ExternalId,
        summary.WebUrl);
}
