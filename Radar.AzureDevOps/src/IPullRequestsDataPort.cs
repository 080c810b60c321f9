/*
 * Describes the JSON that System.Text.Json fills for one changed-file entry. Each entry nests the
 * stored item it points to in its Item property, so both records are read in a single
 * deserialization pass.
 */
using Radar.Domain;

namespace Radar.AzureDevOps;

/// <summary>
/// Every member is nullable, so a key absent from the JSON becomes null rather than causing a
/// failure, and callers must check paths, ChangeType and counts before using them. JsonPropertyName
/// fixes each camelCase key, so matching does not depend on serializer naming options.
/// </summary>
internal sealed record IterationChangeEntryDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("changeId")] int? ChangeId,
    [property: System.Text.Json.Serialization.JsonPropertyName("changeTrackingId")] int? ChangeTrackingId,
    [property: System.Text.Json.Serialization.JsonPropertyName("changeType")] string? ChangeType,
    [property: System.Text.Json.Serialization.JsonPropertyName("item")] GitItemDto? Item,
    [property: System.Text.Json.Serialization.JsonPropertyName("originalPath")] string? OriginalPath,
    [property: System.Text.Json.Serialization.JsonPropertyName("newPath")] string? NewPath,
    [property: System.Text.Json.Serialization.JsonPropertyName("diff")] string? Diff,
    [property: System.Text.Json.Serialization.JsonPropertyName("patch")] string? Patch,
    [property: System.Text.Json.Serialization.JsonPropertyName("additions")] int? Additions,
    [property: System.Text.Json.Serialization.JsonPropertyName("deletions")] int? Deletions
);

/// <summary>
/// IsFolder and Size stay null when the response omits them, so null must not be treated as false
/// or zero.
/// </summary>
internal sealed record GitItemDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("objectId")] string? ObjectId,
    [property: System.Text.Json.Serialization.JsonPropertyName("commitId")] string? CommitId,
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string? Path,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string? Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("isFolder")] bool? IsFolder,
    [property: System.Text.Json.Serialization.JsonPropertyName("size")] long? Size,
    [property: System.Text.Json.Serialization.JsonPropertyName("contentMetadata")] ContentMetadataDto? ContentMetadata
);
