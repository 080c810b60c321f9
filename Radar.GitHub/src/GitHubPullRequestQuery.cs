/*
 * Pairs connection settings with the lists of repositories and target branches that a pull request
 * query uses.
 */
namespace Radar.GitHub;

public sealed record GitHubPullRequestQuery(
    GitHubConnectionSettings Connection,
    IReadOnlyList<GitHubRepository> Repositories,
    IReadOnlyList<string> TargetBranches);
