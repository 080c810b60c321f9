namespace Radar.GitHub;

// Response shapes of the GitHub REST API, read with snake_case names (see GitHubPullRequestClient.JsonOptions).
internal sealed record UserDto(long Id, string? Login, string? Name, string? HtmlUrl);

internal sealed record RepositoryDto(long Id, string? NodeId, string? Name, string? FullName, UserDto? Owner, string? DefaultBranch, string? HtmlUrl);

internal sealed record BranchRefDto(string? Ref, string? Sha, RepositoryDto? Repo);

internal sealed record PullRequestDto(
    int Number,
    string? NodeId,
    string? Title,
    string? Body,
    UserDto? User,
    BranchRefDto? Head,
    BranchRefDto? Base,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt,
    string? State,
    string? MergeableState,
    string? HtmlUrl,
    IReadOnlyList<UserDto>? RequestedReviewers,
    int? ChangedFiles,
    int? Additions,
    int? Deletions,
    bool? Draft);

internal sealed record ReviewDto(UserDto? User, string? State);

internal sealed record CommitAuthorDto(string? Name, DateTimeOffset? Date);

internal sealed record CommitDetailDto(string? Message, CommitAuthorDto? Author);

internal sealed record CommitDto(string? Sha, CommitDetailDto? Commit, string? HtmlUrl);

internal sealed record PullRequestFileDto(
    string? Sha,
    string? Filename,
    string? Status,
    int? Additions,
    int? Deletions,
    string? Patch,
    string? PreviousFilename,
    string? ContentsUrl);

internal sealed record ContentDto(string? Type, string? Encoding, string? Content, long? Size);
