/*
 * Holds a model's verdict on a review finding and the limits for verifying findings.
 */
namespace Radar.Domain.Reviews;

using System.Text.Json.Serialization;

/// <summary>
/// Verdict serializes to JSON as its enum member name, not a number.
/// </summary>
public sealed record ReviewFindingVerification(
    [property: JsonConverter(typeof(JsonStringEnumConverter<ReviewFindingVerificationVerdict>))]
    ReviewFindingVerificationVerdict Verdict,
    string? RevisedConfidence,
    string? Reason,
    string ProviderName,
    string Model);

public sealed record FindingVerificationOptions(
    bool Enabled,
    int MaxFindingsPerReview,
    int MaxContextCharactersPerFinding)
{
    public static FindingVerificationOptions Default { get; } = new(
        Enabled: true,
        MaxFindingsPerReview: 8,
        MaxContextCharactersPerFinding: 9000);

    /// <summary>
    /// Returns a copy where each non-positive limit falls back to Default, e.g.
    /// MaxFindingsPerReview 0 becomes 8; Enabled is kept.
    /// </summary>
    public FindingVerificationOptions Normalize() =>
        this with
        {
            MaxFindingsPerReview = MaxFindingsPerReview > 0
                ? MaxFindingsPerReview
                : Default.MaxFindingsPerReview,
            MaxContextCharactersPerFinding = MaxContextCharactersPerFinding > 0
                ? MaxContextCharactersPerFinding
                : Default.MaxContextCharactersPerFinding
        };
}
