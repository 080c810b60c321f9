/*
 * Registers the GenAI provider catalogue, the review model client factory (with its named
 * HttpClient) and the localhost provider detector.
 */
using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.GenAI;
using Radar.Domain.Onboarding;

namespace Radar.GenAI;

public static class GenAiServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IGenAiProviderCatalogue"/>, <see cref="ReviewModelClientFactory"/>
    /// and <see cref="ILocalProviderDetector"/>. The factory needs an
    /// <see cref="Radar.Domain.Secrets.ISecretStore"/> registered by the host.
    /// </summary>
    public static IServiceCollection AddRadarGenAI(this IServiceCollection services)
    {
        services.AddHttpClient(ReviewModelClientFactory.HttpClientName, client => client.Timeout = Timeout.InfiniteTimeSpan);
        services.AddSingleton<IGenAiProviderCatalogue, GenAiProviderCatalogue>();
        services.AddScoped<ReviewModelClientFactory>();

        services.AddSingleton(LocalProviderDetectorOptions.Default);
        services.AddHttpClient<ILocalProviderDetector, LocalProviderDetector>();
        return services;
    }
}
