/*
 * Describes one GenAI provider: its type, display text, which connection settings it requires,
 * default values and the features it supports.
 */
using Radar.Domain.Settings;

namespace Radar.Domain.GenAI;

public sealed record GenAiProviderDescriptor(
    string Name,
    GenAiProviderType Type,
    string DisplayName,
    string Description,
    bool IsLocalProvider,
    bool RequiresBaseUrl,
    bool RequiresApiKey,
    bool RequiresModel,
    bool RequiresDeploymentName,
    string? DefaultBaseUrl,
    string? DefaultModel,
    int? DefaultContextWindow,
    IReadOnlyList<string> SupportedFeatures)
{
    /// <summary>
    /// Derived from IsLocalProvider: it yields "Local" when that flag is true and "External"
    /// otherwise.
    /// </summary>
    public string Status => IsLocalProvider ? "Local" : "External";
}
