namespace Radar.Domain.GenAI;

public sealed record ReviewModelRequest(
    string ProviderName,
    string Model,
    IReadOnlyList<ReviewModelMessage> Messages,
    int? MaxOutputTokens,
    decimal? Temperature,
    bool PreferJson,
    string? JsonSchemaName,
    string? JsonSchema,
    IReadOnlyDictionary<string, string>? Metadata);
