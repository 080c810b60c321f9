/*
 * Immutable record of a branch ref, its commit SHA and an optional repository name.
 */
namespace Radar.GitHub;

public sealed record GitHubBranchRef(
    string Ref,
    string Sha,
    string? RepositoryFullName);
