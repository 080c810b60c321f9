/*
 * Checks, on demand, whether LM Studio and Ollama answer at their configured base URLs and which
 * models each one lists. DetectAsync runs one probe per provider. Each probe builds the listing
 * URL, sends a single GET under a three-second deadline, and turns its expected failures into an
 * unreachable result with a readable detail instead of an exception.
 */
using System.Text.Json;
using Radar.Domain.Http;
using Radar.Domain.Onboarding;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Where <see cref="LocalProviderDetector"/> looks.
/// </summary>
public sealed record LocalProviderDetectorOptions(string LmStudioBaseUrl, string OllamaBaseUrl)
{
    public static LocalProviderDetectorOptions Default { get; } = new(
        GenAiProviderCatalogue.LmStudioDefaultBaseUrl,
        GenAiProviderCatalogue.OllamaDefaultBaseUrl);
}

/// <summary>
/// Asks LM Studio (<c>GET /v1/models</c>) and Ollama (<c>GET /api/tags</c>) on localhost which
/// models they serve. Runs only when called; never sends anything but the two GETs.
/// </summary>
public sealed class LocalProviderDetector : ILocalProviderDetector
{
    /// <summary>
    /// Applies to each probe on top of whatever deadline the caller's token carries.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _httpClient;
    private readonly LocalProviderDetectorOptions _options;

    public LocalProviderDetector(HttpClient httpClient, LocalProviderDetectorOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<IReadOnlyList<LocalProviderProbeResult>> DetectAsync(CancellationToken cancellationToken = default)
    {
        // Started but not awaited here, so both probes run at the same time.
        var lmStudio = ProbeAsync(
            LocalProviderKind.LmStudio,
            "LM Studio",
            GenAiProviderType.LmStudio,
            _options.LmStudioBaseUrl,
            "/v1/models",
            "data",
            "id",
            cancellationToken);
        var ollama = ProbeAsync(
            LocalProviderKind.Ollama,
            "Ollama",
            GenAiProviderType.Ollama,
            _options.OllamaBaseUrl,
            "/api/tags",
            "models",
            "name",
            cancellationToken);

        // WhenAll keeps the order the tasks were given, so LM Studio's result comes first and
        // Ollama's second. A cancelled caller token, or an exception the probe does not catch,
        // faults this await.
        return await Task.WhenAll(lmStudio, ollama);
    }

    private async Task<LocalProviderProbeResult> ProbeAsync(
        LocalProviderKind kind,
        string displayName,
        GenAiProviderType providerType,
        string baseUrl,
        string path,
        string arrayName,
        string nameProperty,
        CancellationToken cancellationToken)
    {
        // Fills the fields every result shares, leaving reachability, models and detail to each
        // exit.
        LocalProviderProbeResult Result(bool reachable, IReadOnlyList<string> models, string detail)
            => new(kind, displayName, providerType, baseUrl, reachable, models, detail);

        // LM Studio's base URL already ends in /v1 (or Ollama's in /api); the path is added once.
        var trimmed = baseUrl.TrimEnd('/');
        // Takes the part of the path before its last slash: /v1/models gives /v1 and /api/tags
        // gives /api. The path must contain a slash.
        var prefix = path[..path.LastIndexOf('/')];
        // Example: a base ending in /v1 becomes base plus /models, while a bare host and port
        // becomes base plus /v1/models. The suffix check ignores case.
        var uri = new Uri(trimmed.EndsWith(prefix, StringComparison.OrdinalIgnoreCase) ? trimmed + path[prefix.Length..] : trimmed + path);

        using var timeout = new CancellationTokenSource(ProbeTimeout);
        // Cancels when either the caller's token or the probe timeout fires; the catch filter
        // below tells the two apart.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd(RadarUserAgent.Value);
            using var response = await _httpClient.SendAsync(request, linked.Token);
            if (!response.IsSuccessStatusCode)
            {
                return Result(false, [], $"{displayName} answered HTTP {(int)response.StatusCode} at {uri}.");
            }

            var body = await response.Content.ReadAsStringAsync(linked.Token);
            using var document = JsonDocument.Parse(body);
            // A missing property throws KeyNotFoundException, a non-array or non-string value
            // throws InvalidOperationException, and bad JSON throws JsonException at Parse. All
            // three end in the last catch.
            var models = document.RootElement.GetProperty(arrayName).EnumerateArray()
                .Select(item => item.GetProperty(nameProperty).GetString()!)
                .ToList();
            // An empty list still counts as reachable, with a detail asking for a model; otherwise
            // the detail reports "1 model" or, for example, "3 models".
            return Result(
                true,
                models,
                models.Count == 0
                    ? $"{displayName} is running but reports no models. Download or load a model, then detect again."
                    : $"{displayName} is running with {(models.Count == 1 ? "1 model" : $"{models.Count} models")}.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller did not cancel, so this is the probe timeout; a caller
            // cancellation propagates instead.
            return Result(false, [], $"{displayName} did not answer at {baseUrl} within {ProbeTimeout.TotalSeconds:0} seconds.");
        }
        catch (HttpRequestException)
        {
            return Result(false, [], $"{displayName} is not running at {baseUrl}.");
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Result(false, [], $"Something answered at {baseUrl}, but not as {displayName} does.");
        }
    }
}
