namespace Radar.Domain.PullRequests;

/// <summary>Immutable snapshot of a pull request, source-agnostic. Works for both ADO and GitHub.</summary>
public sealed record PullRequestSummary(
    string Organization,                  // ADO org name OR GitHub owner/org
    string Project,                       // ADO project (empty for GitHub if no notion of project)
    string RepositoryId,                  // ADO repo GUID OR GitHub repo node id
    string RepositoryName,                // human-readable repo name
    int PullRequestId,
    string Title,
    string AuthorDisplayName,
    string AuthorUniqueName,              // ADO unique name / GitHub login
    string SourceBranch,
    string TargetBranch,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt,
    IReadOnlyList<ReviewerSummary> Reviewers,
    int? ChangedFileCount,
    string ApproximateSize,
    string Status,
    string WebUrl,
    PullRequestProviderSource Source,
    // Extended fields
    string? Description = null,
    int? AddedLineCount = null,
    int? DeletedLineCount = null,
    string? SourceProviderName = null,   // "Azure DevOps" | "GitHub" — for UI display
    string? RepositoryOwner = null,      // owner login for GitHub repos
    string? ExternalId = null,           // provider-specific unique ID
    string? ApiUrl = null,               // API permalink for reply/comment operations
    string? HeadCommitSha = null,        // commit SHA — works for both provider types
    bool? IsDraft = null,
    MyReviewVote? MyVote = null           // requester's current vote on this PR, null = no vote or unknown
);
