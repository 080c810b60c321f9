/*
 * Holds a repository's Owner, Name, Id, DefaultBranch and HtmlUrl, all as plain strings.
 */
namespace Radar.GitHub;

public sealed record GitHubRepository(
    string Owner,
    string Name,
    string Id,
    string DefaultBranch,
    string HtmlUrl);
