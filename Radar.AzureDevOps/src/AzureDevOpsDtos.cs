/*
 * JSON shapes of the REST replies the clients read (web defaults, so camelCase); every member is
 * nullable where the service may leave it out.
 */
using System.Text.Json.Serialization;

namespace Radar.AzureDevOps;

/// <summary>
/// List replies wrap their items in a Value array, which is null when the reply leaves it out.
/// </summary>
internal sealed record RepositoryListResponse(IReadOnlyList<RepositoryDto>? Value);

internal sealed record RepositoryDto(string? Id, string? Name, bool? IsDisabled);

internal sealed record PullRequestListResponse(IReadOnlyList<PullRequestDto>? Value);

/// <summary>
/// CreationDate and PullRequestId are not nullable, so an absent key reads as the type's default
/// rather than null. MergeStatus may be missing from the constructor call and then defaults to
/// null.
/// </summary>
internal sealed record PullRequestDto(
    int PullRequestId,
    string? Title,
    string? Description,
    IdentityDto? CreatedBy,
    string? SourceRefName,
    string? TargetRefName,
    DateTimeOffset CreationDate,
    DateTimeOffset? ClosedDate,
    string? Status,
    IReadOnlyList<ReviewerDto>? Reviewers,
    RepositoryDto? Repository,
    [property: JsonPropertyName("_links")] LinksDto? Links,
    bool? IsDraft,
    CommitRefDto? LastMergeSourceCommit,
    string? MergeStatus = null);

internal sealed record IdentityDto(string? DisplayName, string? UniqueName, string? Id);

/// <summary>
/// Vote is a plain int, so a missing vote reads as 0.
/// </summary>
internal sealed record ReviewerDto(string? DisplayName, string? UniqueName, string? Id, int Vote, bool? IsRequired, bool? IsContainer);

internal sealed record LinksDto(HrefDto? Web);

internal sealed record HrefDto(string? Href);

internal sealed record ConnectionDataDto(IdentityDto? AuthenticatedUser);

internal sealed record IterationListResponse(IReadOnlyList<IterationDto>? Value);

/// <summary>
/// The "_links" key is named explicitly because camelCase naming would not produce the leading
/// underscore. The same applies to Links in PullRequestDto.
/// </summary>
internal sealed record CommentThreadDto(int Id, IReadOnlyList<CommentDto>? Comments, [property: JsonPropertyName("_links")] LinksDto? Links = null);

internal sealed record CommentDto(int Id);
