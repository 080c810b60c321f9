/*
 * Records for the iteration list and the pages of iteration changes, with each JSON key pinned by
 * JsonPropertyName. Iteration Id is not nullable and defaults to 0 when absent. CommonRefCommit is
 * optional.
 */
using System.Text.Json.Serialization;

namespace Radar.AzureDevOps;

internal sealed record IterationDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("createdDate")] DateTimeOffset? CreatedDate,
    [property: JsonPropertyName("sourceRefCommit")] CommitRefDto? SourceRefCommit,
    [property: JsonPropertyName("targetRefCommit")] CommitRefDto? TargetRefCommit,
    [property: JsonPropertyName("commits")] IReadOnlyList<CommitRefDto>? Commits,
    [property: JsonPropertyName("commonRefCommit")] CommitRefDto? CommonRefCommit = null);

internal sealed record CommitRefDto(
    [property: JsonPropertyName("commitId")] string? CommitId);

/// <summary>
/// NextSkip is the paging cursor that the change loop in the context client follows.
/// </summary>
internal sealed record IterationChangesResponse(
    [property: JsonPropertyName("changeEntries")] IReadOnlyList<IterationChangeEntryDto>? ChangeEntries,
    [property: JsonPropertyName("nextSkip")] int? NextSkip,
    [property: JsonPropertyName("nextTop")] int? NextTop);
