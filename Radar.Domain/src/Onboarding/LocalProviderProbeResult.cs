using Radar.Domain.Settings;

namespace Radar.Domain.Onboarding;

/// <summary>
/// Represents the outcome of probing a local GenAI provider endpoint.
/// </summary>
/// <param name="Kind">The local provider that was probed.</param>
/// <param name="DisplayName">The human readable provider name.</param>
/// <param name="ProviderType">The domain provider type that should be configured.</param>
/// <param name="BaseUrl">The base URL that was probed.</param>
/// <param name="IsReachable">Whether the endpoint responded successfully.</param>
/// <param name="Models">The models reported by the endpoint.</param>
/// <param name="Detail">A user-facing reachability summary.</param>
public sealed record LocalProviderProbeResult(
    LocalProviderKind Kind,
    string DisplayName,
    GenAiProviderType ProviderType,
    string BaseUrl,
    bool IsReachable,
    IReadOnlyList<string> Models,
    string Detail);
