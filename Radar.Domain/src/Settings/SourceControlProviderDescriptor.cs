/*
 * Immutable record describing one source-control provider type and what it needs.
 */
namespace Radar.Domain.Settings;

/// <summary>
/// The Requires flags are plain booleans; this record does not enforce them itself.
/// </summary>
public sealed record SourceControlProviderDescriptor(
    SourceControlProviderType Type,
    string DisplayName,
    string Description,
    bool RequiresBaseUrl,
    bool RequiresProject,
    bool RequiresOwner,
    bool RequiresRepositoryList,
    bool RequiresToken,
    string DefaultBaseUrl,
    IReadOnlyList<string> SupportedFeatures);
