using Radar.Domain.GenAI;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Maps <see cref="GenAiProviderSettings.Type"/> to its client. API keys come from the
/// secret store only; no environment variable is read.
/// </summary>
public sealed class ReviewModelClientFactory
{
    /// <summary>The named HttpClient the clients send with (see <see cref="GenAiServiceCollectionExtensions"/>).</summary>
    public const string HttpClientName = "Radar.GenAI";

    private readonly ISecretStore _secretStore;
    private readonly IHttpClientFactory _httpClientFactory;

    public ReviewModelClientFactory(ISecretStore secretStore, IHttpClientFactory httpClientFactory)
    {
        _secretStore = secretStore;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Builds the client with the API key saved for the provider's name
    /// (<see cref="SecretKeys.GenAiApiKey"/>), if any.
    /// </summary>
    public async Task<IReviewModelClient> CreateAsync(GenAiProviderSettings settings, CancellationToken cancellationToken = default)
    {
        if (settings.Type == GenAiProviderType.Mock)
        {
            return new MockReviewModelClient(settings);
        }

        var apiKey = string.IsNullOrWhiteSpace(settings.Name)
            ? null
            : await _secretStore.GetSecretAsync(SecretKeys.GenAiApiKey(settings.Name), cancellationToken);
        var options = new ReviewModelClientOptions(settings, apiKey, _httpClientFactory.CreateClient(HttpClientName));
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
}
