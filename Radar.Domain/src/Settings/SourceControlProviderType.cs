/*
 * Source control provider kinds; AzureDevOps is the default value.
 */
namespace Radar.Domain.Settings;

public enum SourceControlProviderType
{
    AzureDevOps,
    GitHub
}
