using Radar.Domain.GenAI;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Builds the <see cref="IReviewModelClient"/> for a configured provider.
/// </summary>
public interface IReviewModelClientFactory
{
    /// <summary>Builds the client with the given API key (null for none).</summary>
    IReviewModelClient Create(GenAiProviderSettings settings, string? apiKey);

    /// <summary>
    /// Builds the client with the API key saved for the provider's name
    /// (<see cref="SecretKeys.GenAiApiKey"/>), if any.
    /// </summary>
    Task<IReviewModelClient> CreateAsync(GenAiProviderSettings settings, CancellationToken cancellationToken = default);
}

/// <summary>
/// Maps <see cref="GenAiProviderSettings.Type"/> to its client. API keys come from the
/// secret store only; no environment variable is read.
/// </summary>
public sealed class ReviewModelClientFactory : IReviewModelClientFactory
{
    /// <summary>The named HttpClient the clients send with (see <see cref="GenAiServiceCollectionExtensions"/>).</summary>
    public const string HttpClientName = "Radar.GenAI";

    private readonly ISecretStore _secretStore;
    private readonly IHttpClientFactory? _httpClientFactory;

    public ReviewModelClientFactory(ISecretStore secretStore, IHttpClientFactory? httpClientFactory = null)
    {
        _secretStore = secretStore ?? throw new ArgumentNullException(nameof(secretStore));
        _httpClientFactory = httpClientFactory;
    }

    public async Task<IReviewModelClient> CreateAsync(GenAiProviderSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        string? apiKey = null;
        if (settings.Type != GenAiProviderType.Mock && !string.IsNullOrWhiteSpace(settings.Name))
        {
            apiKey = await _secretStore.GetSecretAsync(SecretKeys.GenAiApiKey(settings.Name), cancellationToken);
        }

        return Create(settings, apiKey);
    }

    public IReviewModelClient Create(GenAiProviderSettings settings, string? apiKey)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Type == GenAiProviderType.Mock)
        {
            return new MockReviewModelClient(settings);
        }

        var options = new ReviewModelClientOptions(settings, apiKey, CreateHttpClient());
        return settings.Type switch
        {
            GenAiProviderType.Ollama => new OllamaReviewModelClient(options),
            GenAiProviderType.LmStudio => new LmStudioReviewModelClient(options),
            GenAiProviderType.AzureOpenAi => new AzureOpenAiReviewModelClient(options),
            GenAiProviderType.Anthropic => new AnthropicReviewModelClient(options),
            // OpenAI itself and any other OpenAI-compatible chat/completions endpoint.
            GenAiProviderType.OpenAi or GenAiProviderType.OpenAiCompatible or GenAiProviderType.Custom
                => new OpenAiCompatibleReviewModelClient(options),
            _ => throw new NotSupportedException($"GenAI provider type '{settings.Type}' has no client.")
        };
    }

    private HttpClient? CreateHttpClient()
    {
        if (_httpClientFactory is null)
        {
            return null;
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        // Each request carries its own deadline (ReviewModelHttp.RequestTimeout).
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }
}
