/*
 * Contract for Azure DevOps pull request calls; DependencyInjection resolves it, as a scoped
 * service, to the typed HTTP client AzureDevOpsPullRequestClient.
 */
namespace Radar.AzureDevOps;

public interface IAzureDevOpsPullRequestClient
{
    Task<AzureDevOpsConnectionTestResult> TestConnectionAsync(AzureDevOpsConnectionSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<AzureDevOpsRepository>> GetRepositoriesAsync(AzureDevOpsConnectionSettings settings, CancellationToken cancellationToken);

    /// <summary>
    /// Results come back as a PagedResult, so warnings or an error travel with the items read.
    /// </summary>
    Task<PagedResult<AzureDevOpsPullRequest>> GetOpenPullRequestsAsync(AzureDevOpsPullRequestQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// The answer may be null, so callers must cope with an unknown user id.
    /// </summary>
    Task<string?> GetAuthenticatedUserIdAsync(AzureDevOpsConnectionSettings settings, CancellationToken cancellationToken);
}
