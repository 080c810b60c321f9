using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// HTTP plumbing shared by the review model clients.
/// </summary>
public static class ReviewModelHttp
{
    /// <summary>
    /// For callers that pass no <see cref="HttpClient"/>. Each request gets its own deadline from
    /// <see cref="RequestTimeout"/>, so the client's own timeout must not cut a long generation short.
    /// </summary>
    public static HttpClient SharedFallbackClient { get; } = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The deadline for one request to the provider: the settings' TimeoutSeconds when it is within
    /// the 5 to 600 seconds that validation allows, else 120 seconds.
    /// </summary>
    public static TimeSpan RequestTimeout(GenAiProviderSettings settings)
        => TimeSpan.FromSeconds(settings.TimeoutSeconds is >= 5 and <= 600 ? settings.TimeoutSeconds : 120);
}
