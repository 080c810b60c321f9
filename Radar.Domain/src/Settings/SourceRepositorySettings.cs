/*
 * Immutable per-repository settings with branch include and exclude lists; Id and Owner may be
 * null.
 */
namespace Radar.Domain.Settings;

public sealed record SourceRepositorySettings(
    string Name,
    string? Id,
    string? Owner,
    bool IsEnabled,
    IReadOnlyList<string> IncludeBranches,
    IReadOnlyList<string> ExcludeBranches);
