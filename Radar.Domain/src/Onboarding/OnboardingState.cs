namespace Radar.Domain.Onboarding;

/// <summary>
/// Persistent state row tracking whether the user has completed, dismissed, or
/// triggered the first-time setup wizard.
/// </summary>
public sealed record OnboardingState(
	bool WizardCompleted,
	bool WizardDismissed,
	DateTimeOffset? CompletedAt,
	DateTimeOffset? DismissedAt,
	bool FirstReviewGenerated,
	bool FirstReviewSpotlightShown = false)
{
	/// <summary>A fresh state row — all flags false, timestamps null.</summary>
	public static OnboardingState NeverRun { get; } = new(false, false, null, null, false);
}
