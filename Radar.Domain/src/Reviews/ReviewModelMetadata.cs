namespace Radar.Domain.Reviews;

/// <summary>
/// Captures the provider/model identity and the known metadata about a single
/// model call. The token counts and finish reason are optional so that providers
/// that cannot (or should not) surface a given value may leave it null.
/// </summary>
/// <param name="ProviderName">The name of the review model provider adapter.</param>
/// <param name="ProviderType">The type of the review model provider.</param>
/// <param name="Model">The name of the review model.</param>
/// <param name="PromptTokens">The number of prompt tokens.</param>
/// <param name="CompletionTokens">The number of completion tokens.</param>
/// <param name="TotalTokens">The total tokens.</param>
/// <param name="FinishReason">The reason the model finished the review.</param>
/// <param name="Duration">How long the model call took.</param>
public sealed record ReviewModelMetadata(
    string ProviderName,
    string ProviderType,
    string Model,
    int? PromptTokens,
    int? CompletionTokens,
    int? TotalTokens,
    string? FinishReason,
    TimeSpan Duration);
