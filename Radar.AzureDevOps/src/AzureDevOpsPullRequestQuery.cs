namespace Radar.AzureDevOps;

/// <summary>
/// Alles wat de fetcher nodig heeft voor het ophalen van PRs in meerdere repo's.
/// </summary>
public sealed record AzureDevOpsPullRequestQuery(
    AzureDevOpsConnectionSettings Connection,
    IReadOnlyList<AzureDevOpsRepository> Repositories,
    IReadOnlyList<string> TargetBranches);
