/*
 * Immutable record of three integer size limits, compared by value.
 */
namespace Radar.Domain.Settings;

public sealed record ReviewLimitSettings(
    int MaxFiles,
    int MaxCharactersPerFileDiff,
    int MaxTotalPromptCharacters);
