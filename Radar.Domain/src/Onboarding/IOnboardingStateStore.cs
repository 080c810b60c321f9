/*
 * Loads and saves the whole onboarding state as one object.
 */
namespace Radar.Domain.Onboarding;

public interface IOnboardingStateStore
{
    Task<OnboardingState> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(OnboardingState state, CancellationToken cancellationToken);
}
