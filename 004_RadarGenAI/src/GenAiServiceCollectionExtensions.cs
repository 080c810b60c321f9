/*
 * Registers the GenAI provider catalogue, the review model client factory (with its named
 * HttpClient) and the localhost provider detector.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Radar.Domain.GenAI;
using Radar.Domain.Onboarding;

namespace Radar.GenAI;

public static class GenAiServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IGenAiProviderCatalogue"/>, <see cref="IReviewModelClientFactory"/>
    /// and <see cref="ILocalProviderDetector"/>. The factory needs an
    /// <see cref="Radar.Domain.Secrets.ISecretStore"/> registered by the host.
    /// </summary>
    public static IServiceCollection AddRadarGenAI(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddHttpClient(ReviewModelClientFactory.HttpClientName, client => client.Timeout = Timeout.InfiniteTimeSpan);
        services.TryAddSingleton<IGenAiProviderCatalogue, GenAiProviderCatalogue>();
        services.TryAddScoped<IReviewModelClientFactory, ReviewModelClientFactory>();

        services.TryAddSingleton(LocalProviderDetectorOptions.Default);
        services.AddHttpClient<ILocalProviderDetector, LocalProviderDetector>();
        return services;
    }
}
