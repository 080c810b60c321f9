using Radar.Domain.GenAI;

namespace Radar.Application.GenAI;

/// <summary>
/// Tests a saved GenAI provider through its real client.
/// </summary>
public interface IProviderConnectivityService
{
    /// <summary>
    /// Loads the saved provider by name (its API key comes from the secret store) and sends the
    /// client's minimal test prompt.
    /// </summary>
    Task<ProviderConnectivityTestResult> TestProviderAsync(string providerName, CancellationToken cancellationToken = default);
}
