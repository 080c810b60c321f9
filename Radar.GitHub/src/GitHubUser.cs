/*
 * Immutable GitHub user: login, optional display name, optional profile URL, and id.
 */
namespace Radar.GitHub;

public sealed record GitHubUser(
    string Login,
    string? Name,
    string? HtmlUrl,
    string Id);
