using System.Text.Json;
using Radar.Domain.Http;
using Radar.Domain.Onboarding;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Where <see cref="LocalProviderDetector"/> looks. Only localhost URLs are probed.
/// </summary>
public sealed record LocalProviderDetectorOptions(
    string LmStudioBaseUrl,
    string OllamaBaseUrl,
    TimeSpan ProbeTimeout)
{
    public static LocalProviderDetectorOptions Default { get; } = new(
        GenAiProviderCatalogue.LmStudioDefaultBaseUrl,
        GenAiProviderCatalogue.OllamaDefaultBaseUrl,
        TimeSpan.FromSeconds(3));
}

/// <summary>
/// Asks LM Studio (<c>GET /v1/models</c>) and Ollama (<c>GET /api/tags</c>) on localhost which
/// models they serve. Runs only when called; never sends anything but the two GETs.
/// </summary>
public sealed class LocalProviderDetector : ILocalProviderDetector
{
    private readonly HttpClient _httpClient;
    private readonly LocalProviderDetectorOptions _options;

    public LocalProviderDetector(HttpClient httpClient, LocalProviderDetectorOptions? options = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _options = options ?? LocalProviderDetectorOptions.Default;
    }

    public async Task<IReadOnlyList<LocalProviderProbeResult>> DetectAsync(CancellationToken cancellationToken = default)
    {
        var lmStudio = ProbeAsync(
            LocalProviderKind.LmStudio,
            "LM Studio",
            GenAiProviderType.LmStudio,
            _options.LmStudioBaseUrl,
            LmStudioModelsUri,
            ReadLmStudioModels,
            cancellationToken);
        var ollama = ProbeAsync(
            LocalProviderKind.Ollama,
            "Ollama",
            GenAiProviderType.Ollama,
            _options.OllamaBaseUrl,
            OllamaTagsUri,
            ReadOllamaModels,
            cancellationToken);

        return await Task.WhenAll(lmStudio, ollama);
    }

    private async Task<LocalProviderProbeResult> ProbeAsync(
        LocalProviderKind kind,
        string displayName,
        GenAiProviderType providerType,
        string baseUrl,
        Func<string, Uri> probeUri,
        Func<JsonElement, IReadOnlyList<string>> readModels,
        CancellationToken cancellationToken)
    {
        LocalProviderProbeResult Result(bool reachable, IReadOnlyList<string> models, string detail)
            => new(kind, displayName, providerType, baseUrl, reachable, models, detail);

        if (!ProviderSafety.IsLocalUrl(baseUrl))
        {
            return Result(false, [], "Detection only probes localhost.");
        }

        Uri uri;
        try
        {
            uri = probeUri(baseUrl);
        }
        catch (UriFormatException)
        {
            return Result(false, [], "The probe URL is not valid.");
        }

        using var timeout = new CancellationTokenSource(_options.ProbeTimeout);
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
            var models = readModels(document.RootElement);
            return Result(
                true,
                models,
                models.Count == 0
                    ? $"{displayName} is running but reports no models. Download or load a model, then detect again."
                    : $"{displayName} is running with {(models.Count == 1 ? "1 model" : $"{models.Count} models")}.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result(false, [], $"{displayName} did not answer at {baseUrl} within {_options.ProbeTimeout.TotalSeconds:0} seconds.");
        }
        catch (HttpRequestException)
        {
            return Result(false, [], $"{displayName} is not running at {baseUrl}.");
        }
        catch (JsonException)
        {
            return Result(false, [], $"Something answered at {baseUrl}, but not as {displayName} does.");
        }
    }

    private static Uri LmStudioModelsUri(string baseUrl)
    {
        var trimmed = baseUrl.Trim().TrimEnd('/');
        return new Uri(
            trimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? trimmed + "/models" : trimmed + "/v1/models",
            UriKind.Absolute);
    }

    private static Uri OllamaTagsUri(string baseUrl)
    {
        var trimmed = baseUrl.Trim().TrimEnd('/');
        return new Uri(
            trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? trimmed + "/tags" : trimmed + "/api/tags",
            UriKind.Absolute);
    }

    /// <summary>OpenAI shape: <c>{"data":[{"id":"…"}]}</c>.</summary>
    private static IReadOnlyList<string> ReadLmStudioModels(JsonElement root)
        => ReadNames(root, "data", "id");

    /// <summary>Ollama shape: <c>{"models":[{"name":"…","model":"…"}]}</c>.</summary>
    private static IReadOnlyList<string> ReadOllamaModels(JsonElement root)
        => ReadNames(root, "models", "name", "model");

    private static IReadOnlyList<string> ReadNames(JsonElement root, string arrayName, params string[] nameProperties)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(arrayName, out var items)
            || items.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException($"Expected a '{arrayName}' array.");
        }

        var names = new List<string>();
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var property in nameProperties)
            {
                if (item.TryGetProperty(property, out var value)
                    && value.ValueKind == JsonValueKind.String
                    && value.GetString() is { Length: > 0 } name)
                {
                    // Embedding models cannot write a review.
                    if (!name.Contains("embed", StringComparison.OrdinalIgnoreCase)
                        && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        names.Add(name);
                    }

                    break;
                }
            }
        }

        return names;
    }
}
