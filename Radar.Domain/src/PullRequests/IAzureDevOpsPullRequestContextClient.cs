namespace Radar.Domain.PullRequests;

/// <summary>Azure DevOps provider-neutral PR context client; all members are read-only.</summary>
public interface IAzureDevOpsPullRequestContextClient : IPullRequestContextClient
{
	PullRequestProviderSource IPullRequestContextClient.Source => PullRequestProviderSource.AzureDevOps;
}
