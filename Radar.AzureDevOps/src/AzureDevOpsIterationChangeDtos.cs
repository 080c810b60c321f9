/*
 * Describes the JSON that System.Text.Json fills for one changed-file entry. Each entry nests the
 * stored item it points to in its Item property, so both records are read in a single
 * deserialization pass.
 */
using System.Text.Json.Serialization;

namespace Radar.AzureDevOps;

/// <summary>
/// Every member is nullable, so a key absent from the JSON becomes null rather than causing a
/// failure, and callers must check paths, ChangeType and counts before using them. JsonPropertyName
/// fixes each camelCase key, so matching does not depend on serializer naming options.
/// </summary>
internal sealed record IterationChangeEntryDto(
    [property: JsonPropertyName("changeId")] int? ChangeId,
    [property: JsonPropertyName("changeTrackingId")] int? ChangeTrackingId,
    [property: JsonPropertyName("changeType")] string? ChangeType,
    [property: JsonPropertyName("item")] GitItemDto? Item,
    [property: JsonPropertyName("originalPath")] string? OriginalPath,
    [property: JsonPropertyName("newPath")] string? NewPath,
    [property: JsonPropertyName("diff")] string? Diff,
    [property: JsonPropertyName("patch")] string? Patch,
    [property: JsonPropertyName("additions")] int? Additions,
    [property: JsonPropertyName("deletions")] int? Deletions
);

/// <summary>
/// IsFolder and Size stay null when the response omits them, so null must not be treated as false
/// or zero.
/// </summary>
internal sealed record GitItemDto(
    [property: JsonPropertyName("objectId")] string? ObjectId,
    [property: JsonPropertyName("commitId")] string? CommitId,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("isFolder")] bool? IsFolder,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("contentMetadata")] ContentMetadataDto? ContentMetadata
);
