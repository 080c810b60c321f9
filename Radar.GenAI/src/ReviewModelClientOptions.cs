using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// What an HTTP review model client is built from: the provider's settings, its API key
/// (read from the secret store by the caller, never from the environment) and the
/// <see cref="System.Net.Http.HttpClient"/> to send with.
/// </summary>
public sealed record ReviewModelClientOptions(
    GenAiProviderSettings Settings,
    string? ApiKey,
    HttpClient? HttpClient);
