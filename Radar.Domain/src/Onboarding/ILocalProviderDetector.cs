/*
 * Detects local model providers, returning a list of probe results.
 */
namespace Radar.Domain.Onboarding;

public interface ILocalProviderDetector
{
    Task<IReadOnlyList<LocalProviderProbeResult>> DetectAsync(CancellationToken cancellationToken = default);
}
