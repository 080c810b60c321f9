/*
 * Admin-locked settings: a field-to-bool map plus an optional policy version.
 */
namespace Radar.Domain.Settings;

public sealed record AdminOverrides(
    IReadOnlyDictionary<string, bool> LockedFields,
    int? PolicyVersion = null);
