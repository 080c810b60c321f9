namespace Radar.AzureDevOps;

/// <summary>
/// Everything the fetcher needs to fetch PRs across several repositories.
/// </summary>
public sealed record AzureDevOpsPullRequestQuery(
    AzureDevOpsConnectionSettings Connection,
    IReadOnlyList<AzureDevOpsRepository> Repositories,
    IReadOnlyList<string> TargetBranches);
