using Radar.Domain.Settings;

namespace Radar.Application.Configuration;

/// <summary>
/// Decides which source pull requests are read from: the explicit choice in the settings first,
/// then the configured source (Azure DevOps when it has an organization URL, else GitHub when an
/// enabled GitHub provider exists). Null when no source is configured.
/// </summary>
public static class ConfigurationHealthService
{
    public static SourceControlProviderType? ResolveSelectedSourceKind(RadarSettings settings)
    {
        if (settings.SelectedSourceKind is { } selected)
            return selected;

        if (!string.IsNullOrWhiteSpace(settings.AzureDevOps.OrganizationUrl))
            return SourceControlProviderType.AzureDevOps;

        if (settings.SourceControl?.Providers.Any(provider => provider.IsEnabled && provider.Type == SourceControlProviderType.GitHub) == true)
            return SourceControlProviderType.GitHub;

        return null;
    }
}
