/*
 * Immutable records that System.Text.Json fills from the service's replies; every member is
 * nullable, so a missing or null field yields null rather than false or empty.
 */
using System.Text.Json.Serialization;

namespace Radar.AzureDevOps;

// ------------------------------------------------------------------------
// Internal models: JSON mirrors of the Azure DevOps REST API. Not exported.
// ------------------------------------------------------------------------
internal sealed record ContentMetadataDto(
    [property: JsonPropertyName("contentType")] string? ContentType,
    [property: JsonPropertyName("isBinary")] bool? IsBinary);

/// <summary>
/// Only the text body is mapped; by default, other fields in the reply are skipped during
/// deserialization.
/// </summary>
internal sealed record GitItemContentDto(
    [property: JsonPropertyName("content")] string? Content);
