/*
 * Immutable snapshot of a pull request: repository identity, number, author, head and base refs,
 * timestamps, state, requested reviewers, change counts and draft flag, with most details
 * nullable.
 */
namespace Radar.GitHub;

public sealed record GitHubPullRequest(
    string RepositoryId,
    string RepositoryOwner,
    string RepositoryName,
    int Number,
    string NodeId,
    string? Title,
    string? Body,
    GitHubUser? User,
    GitHubBranchRef? Head,
    GitHubBranchRef? Base,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt,
    string? State,
    string? MergeableState,
    string? HtmlUrl,
    IReadOnlyList<GitHubUser> RequestedReviewers,
    int? ChangedFileCount,
    int? Additions,
    int? Deletions,
    bool Draft);
