namespace Radar.Domain.GenAI;

/// <summary>
/// Represents an error returned from a review model provider or adapter.
/// </summary>
public sealed record ReviewModelError(
    string Code,
    string Message,
    bool IsRetryable,
    string? ProviderStatusCode = null,
    string? ProviderErrorType = null);
