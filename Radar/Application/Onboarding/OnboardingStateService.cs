/*
 * Tracks whether the first-run wizard and the first-review spotlight have been handled, using an
 * onboarding state held in a store. The wizard should open by itself only while neither its
 * completed flag nor its dismissed flag is set. Each mark method changes one part of a copy of the
 * state and stamps the time where the record has a field for it.
 */
using Radar.Domain.Onboarding;

namespace Radar.Application.Onboarding;

/// <summary>
/// The first-run wizard opens by itself until it has been finished or dismissed once.
/// </summary>
public sealed class OnboardingStateService(IOnboardingStateStore store) : IOnboardingStateService
{
    public Task<OnboardingState> GetStateAsync(CancellationToken cancellationToken) => store.LoadAsync(cancellationToken);

    public async Task<bool> ShouldAutoLaunchWizardAsync(CancellationToken cancellationToken)
    {
        var state = await store.LoadAsync(cancellationToken);
        return !state.WizardCompleted && !state.WizardDismissed;
    }

    public Task MarkWizardCompletedAsync(CancellationToken cancellationToken) =>
        UpdateAsync(state => state with { WizardCompleted = true, CompletedAt = DateTimeOffset.UtcNow }, cancellationToken);

    public Task MarkWizardDismissedAsync(CancellationToken cancellationToken) =>
        UpdateAsync(state => state with { WizardDismissed = true, DismissedAt = DateTimeOffset.UtcNow }, cancellationToken);

    public Task MarkFirstReviewSpotlightShownAsync(CancellationToken cancellationToken) =>
        UpdateAsync(state => state with { FirstReviewSpotlightShown = true }, cancellationToken);

    /// <summary>
    /// Load, change and save: loading first keeps the flags this change leaves alone, since the
    /// store saves the whole state.
    /// </summary>
    private async Task UpdateAsync(Func<OnboardingState, OnboardingState> change, CancellationToken cancellationToken)
    {
        var state = await store.LoadAsync(cancellationToken);
        await store.SaveAsync(change(state), cancellationToken);
    }
}
