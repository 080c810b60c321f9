/*
 * Immutable pull request snapshot that joins its identifying reference with descriptive fields and
 * reviewers; only Ref, Title, CreatedAt and Reviewers are non-nullable.
 */
namespace Radar.Domain.PullRequests;

public sealed record PullRequestDetails(
    PullRequestRef Ref,
    string Title,
    string? Description,
    string? AuthorDisplayName,
    string? SourceBranch,
    string? TargetBranch,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt,
    string? Status,
    string? MergeStatus,
    string? WebUrl,
    bool? SupportsIterations,
    IReadOnlyList<ReviewerSummary> Reviewers);
