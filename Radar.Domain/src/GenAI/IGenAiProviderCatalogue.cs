/*
 * Lists the available generative AI providers, asynchronously.
 */
namespace Radar.Domain.GenAI;

public interface IGenAiProviderCatalogue
{
    Task<IReadOnlyList<GenAiProviderDescriptor>> GetAvailableProvidersAsync(CancellationToken cancellationToken = default);
}
