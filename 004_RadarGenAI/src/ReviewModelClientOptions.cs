using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// What an HTTP review model client is built from: the provider's settings, its API key
/// (read from the secret store by the caller, never from the environment) and the
/// <see cref="System.Net.Http.HttpClient"/> to send with. When no client is given, the
/// shared fallback client of <see cref="ReviewModelHttp"/> is used.
/// </summary>
public sealed record ReviewModelClientOptions(
    GenAiProviderSettings Settings,
    string? ApiKey = null,
    HttpClient? HttpClient = null)
{
    /// <summary>Keeps the API key out of logs and exception messages.</summary>
    public override string ToString()
        => $"ReviewModelClientOptions {{ Provider = {Settings.Name}, Type = {Settings.Type}, ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "(none)" : "***")} }}";
}
