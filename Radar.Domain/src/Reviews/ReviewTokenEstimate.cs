/*
 * Immutable token estimate carrying character count, method name, confidence and warnings.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewTokenEstimate(
    int EstimatedTokens,
    int CharacterCount,
    string Method,
    decimal Confidence,
    IReadOnlyList<string> Warnings);
