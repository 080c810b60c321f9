namespace Radar.AzureDevOps;

internal sealed record IterationDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] int Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("description")] string? Description,
    [property: System.Text.Json.Serialization.JsonPropertyName("reason")] string? Reason,
    [property: System.Text.Json.Serialization.JsonPropertyName("createdDate")] DateTimeOffset? CreatedDate,
    [property: System.Text.Json.Serialization.JsonPropertyName("sourceRefCommit")] CommitRefDto? SourceRefCommit,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetRefCommit")] CommitRefDto? TargetRefCommit,
    [property: System.Text.Json.Serialization.JsonPropertyName("commits")] IReadOnlyList<CommitRefDto>? Commits,
    [property: System.Text.Json.Serialization.JsonPropertyName("commonRefCommit")] CommitRefDto? CommonRefCommit = null);

internal sealed record CommitRefDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("commitId")] string? CommitId);

internal sealed record IterationChangesResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("changeEntries")] IReadOnlyList<IterationChangeEntryDto>? ChangeEntries,
    [property: System.Text.Json.Serialization.JsonPropertyName("nextSkip")] int? NextSkip,
    [property: System.Text.Json.Serialization.JsonPropertyName("nextTop")] int? NextTop);
