/*
 * Immutable records hold a pull request's data, its creator's identity and its reviewer list;
 * IsDraft and LastMergeSourceCommitId default to null, so callers may omit them.
 */
namespace Radar.AzureDevOps;

/// <summary>
/// A pull request as Azure DevOps returns it.
/// </summary>
public sealed record AzureDevOpsPullRequest(
    string RepositoryId,
    string RepositoryName,
    int PullRequestId,
    string Title,
    string? Description,
    IdentityRef CreatedBy,
    string SourceRefName,
    string TargetRefName,
    DateTimeOffset CreationDate,
    DateTimeOffset? ClosedDate,
    string Status,
    IReadOnlyList<AzureDevOpsReviewer> Reviewers,
    int? ChangedFileCount,
    string WebUrl,
    bool? IsDraft = null,
    string? LastMergeSourceCommitId = null);

/// <summary>
/// Every field may be null, and nothing here requires any of them to be set.
/// </summary>
public sealed record IdentityRef(string? DisplayName, string? UniqueName, string? Id);

/// <summary>
/// Vote is a plain int, and no range is enforced here.
/// </summary>
public sealed record AzureDevOpsReviewer(
    string? DisplayName,
    string? UniqueName,
    string? Id,
    int Vote,
    bool IsRequired,
    bool IsContainer);
