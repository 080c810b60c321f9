/*
 * Immutable record holding one review profile's settings.
 */
namespace Radar.Domain.Reviews;

/// <summary>
/// Record equality compares the two lists by reference, not by their items.
/// </summary>
public sealed record ReviewProfile(
    string Id,
    string DisplayName,
    string Description,
    IReadOnlyList<string> FocusAreas,
    IReadOnlyList<string> PromptRules,
    ReviewProfileOutputPreferences OutputPreferences,
    bool IsDefault);
