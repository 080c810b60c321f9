/*
 * Tracks onboarding: reads state, decides whether the setup wizard should open by itself, and
 * records wizard completion, dismissal and the first-review spotlight being shown.
 */
namespace Radar.Domain.Onboarding;

public interface IOnboardingStateService
{
    Task<OnboardingState> GetStateAsync(CancellationToken cancellationToken);
    Task<bool> ShouldAutoLaunchWizardAsync(CancellationToken cancellationToken);
    Task MarkWizardCompletedAsync(CancellationToken cancellationToken);
    Task MarkWizardDismissedAsync(CancellationToken cancellationToken);
    Task MarkFirstReviewSpotlightShownAsync(CancellationToken cancellationToken);
}
