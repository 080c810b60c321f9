using Radar.Domain.GenAI;
using Radar.Domain.Settings;
using Radar.GenAI;

namespace Radar.Application.GenAI;

/// <summary>
/// Callers save before testing, so the provider is looked up in the saved settings; the factory
/// reads its API key from the secret store under <c>SecretKeys.GenAiApiKey(name)</c>.
/// </summary>
public sealed class ProviderConnectivityService : IProviderConnectivityService
{
    private readonly ISettingsService _settingsService;
    private readonly ReviewModelClientFactory _clientFactory;

    public ProviderConnectivityService(ISettingsService settingsService, ReviewModelClientFactory clientFactory)
    {
        _settingsService = settingsService;
        _clientFactory = clientFactory;
    }

    public async Task<ProviderConnectivityTestResult> TestProviderAsync(string providerName, CancellationToken cancellationToken = default)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken);
        var provider = settings.GenAi.Providers.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, providerName, StringComparison.OrdinalIgnoreCase));
        if (provider is null)
        {
            return Failed(providerName, default, $"No saved provider is named '{providerName}'. Save the provider before testing it.");
        }

        if (!provider.IsEnabled)
        {
            return Failed(provider.Name, provider.Type, $"Provider '{provider.Name}' is disabled. Enable it before testing.");
        }

        var client = await _clientFactory.CreateAsync(provider, cancellationToken);
        return await client.TestConnectionAsync(cancellationToken);
    }

    private static ProviderConnectivityTestResult Failed(string providerName, GenAiProviderType type, string message)
        => new(
            IsSuccess: false,
            ProviderName: providerName,
            ProviderType: type,
            ModelOrDeployment: string.Empty,
            Duration: TimeSpan.Zero,
            Message: message,
            Usage: null,
            Capabilities: null,
            Error: null,
            TestedAt: DateTimeOffset.UtcNow);
}
