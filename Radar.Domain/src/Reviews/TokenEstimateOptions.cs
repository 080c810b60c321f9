/*
 * Immutable token-estimate settings; the context window and output token limit may be null.
 */
namespace Radar.Domain.Reviews;

public sealed record TokenEstimateOptions(
    string ProviderName,
    string Model,
    int? ContextWindow,
    int? MaxOutputTokens,
    decimal SafetyMarginRatio);
