/*
 * Bundles one model call: the provider and model, the ordered messages, and output limits.
 */
namespace Radar.Domain.GenAI;

/// <summary>
/// The JSON and metadata parameters default to off or null, so callers may omit them.
/// </summary>
public sealed record ReviewModelRequest(
    string ProviderName,
    string Model,
    IReadOnlyList<ReviewModelMessage> Messages,
    int? MaxOutputTokens,
    decimal? Temperature,
    bool PreferJson = false,
    string? JsonSchemaName = null,
    string? JsonSchema = null,
    IReadOnlyDictionary<string, string>? Metadata = null);
