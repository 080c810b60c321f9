using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// HTTP plumbing shared by the review model clients.
/// </summary>
public static class ReviewModelHttp
{
    /// <summary>The timeout used when a provider's settings hold none.</summary>
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(120);

    /// <summary>The smallest and largest timeouts that settings validation accepts.</summary>
    public const int MinTimeoutSeconds = 5;
    public const int MaxTimeoutSeconds = 600;

    private static readonly Lazy<HttpClient> Fallback = new(() => new HttpClient
    {
        // Each request gets its own deadline from RequestTimeout, so the client's own
        // timeout must not cut a long generation short.
        Timeout = Timeout.InfiniteTimeSpan
    });

    /// <summary>
    /// One process-wide client for callers that pass no <see cref="HttpClient"/>.
    /// It is never disposed, as HttpClient is meant to be reused.
    /// </summary>
    public static HttpClient SharedFallbackClient => Fallback.Value;

    /// <summary>
    /// The deadline for one request to the provider: the settings' TimeoutSeconds, held to
    /// the 5 to 600 seconds that validation allows, or 120 seconds when unset.
    /// </summary>
    public static TimeSpan RequestTimeout(GenAiProviderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.TimeoutSeconds <= 0)
        {
            return DefaultRequestTimeout;
        }

        return TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, MinTimeoutSeconds, MaxTimeoutSeconds));
    }
}
