namespace Radar.Domain.GenAI;

/// <summary>
/// Describes which features and operating characteristics are supported
/// by a specific review model or provider implementation.
///
/// Capability values should represent the ACTUAL capabilities of the
/// underlying provider or adapter integration, not aspirational functionality.
/// </summary>
public sealed record ReviewModelCapabilities(
    bool SupportsChat,
    bool SupportsStreaming,
    bool SupportsJsonMode,
    bool SupportsStructuredOutput,
    bool SupportsUsageReporting,
    bool IsLocal,
    int? ContextWindow,
    IReadOnlyList<string> Notes);
