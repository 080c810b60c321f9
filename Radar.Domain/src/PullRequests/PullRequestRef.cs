/*
 * Identifies one pull request; passing only the first five values yields an Azure DevOps
 * reference, and record equality compares every field, including the optional ones.
 */
namespace Radar.Domain.PullRequests;

public sealed record PullRequestRef(
    string OrganizationUrl,
    string Project,
    string RepositoryId,
    string RepositoryName,
    int PullRequestId,
    PullRequestProviderSource Source = PullRequestProviderSource.AzureDevOps,
    string? SourceProviderName = null,
    string? OrganizationOrOwner = null,
    string? ExternalId = null,
    string? WebUrl = null);
