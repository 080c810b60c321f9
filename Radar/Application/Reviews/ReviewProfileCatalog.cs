/*
 * Holds a fixed in-memory list of review profiles and looks up ids in it case-insensitively. The
 * list has one entry, marked as the default.
 */
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// The built-in review profiles. <c>general-csharp</c> is the default; an unknown id gets the default.
/// </summary>
public sealed class ReviewProfileCatalog : IReviewProfileCatalog
{
    public const string DefaultProfileId = "general-csharp";

    /// <summary>
    /// Static, so every instance shares it, and GetProfiles returns this same list.
    /// </summary>
    private static readonly IReadOnlyList<ReviewProfile> Profiles =
    [
        new ReviewProfile(
            Id: DefaultProfileId,
            DisplayName: "General C# review",
            Description: "Correctness, security, performance, tests and maintainability for .NET and C# changes.",
            FocusAreas: ["Correctness and edge cases", "Security and data handling", "Performance and resource use", "Tests for the changed behaviour", "Maintainability"],
            PromptRules:
            [
                "Only report problems you can tie to the supplied diff; name the file and the new-side line number.",
                "Prefer a few well-founded findings over many speculative ones; mark guesses as speculative.",
                "Watch for async misuse, missing cancellation, null handling, exception handling and disposal.",
                "Flag logged or exposed personal data and secrets.",
                "Write suggested comments a reviewer could post as they are: short, specific and polite."
            ],
            OutputPreferences: new ReviewProfileOutputPreferences(
                IncludeSecuritySection: true,
                IncludePerformanceSection: true,
                IncludeTestCoverageSection: true,
                IncludeArchitectureSection: false,
                PreferConciseFindings: true),
            IsDefault: true)
    ];

    public IReadOnlyList<ReviewProfile> GetProfiles() => Profiles;

    /// <summary>
    /// Matching ignores case, so "General-CSharp" finds the built-in profile. A null id matches
    /// nothing and also falls back to the default.
    /// </summary>
    public ReviewProfile GetProfile(string id)
        => Profiles.FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase))
           ?? GetDefaultProfile();

    /// <summary>
    /// First needs a profile with IsDefault set. The single built-in profile has it, so this cannot
    /// throw with the list as shown.
    /// </summary>
    public ReviewProfile GetDefaultProfile() => Profiles.First(profile => profile.IsDefault);
}
