
/*
 * Immutable records holding the source control providers, each with its own connection,
 * repository, reviewer and paging values, plus an optional default provider name.
 */
namespace Radar.Domain.Settings;

public sealed record SourceControlSettings(
    string? DefaultProviderName,
    IReadOnlyList<SourceControlProviderSettings> Providers);

/// <summary>
/// ExtraParameters holds any further provider values as name and value strings.
/// </summary>
public sealed record SourceControlProviderSettings(
    string Name,
    SourceControlProviderType Type,
    bool IsEnabled,
    string? BaseUrl,
    string? OrganizationOrOwner,
    string? Project,
    IReadOnlyList<SourceRepositorySettings> Repositories,
    IReadOnlyList<string> DefaultTargetBranches,
    ReviewerMode ReviewerMode,
    string ReviewerDisplayNameOrEmail,
    string TeamOrGroupName,
    int PageSize,
    int RequestTimeoutSeconds,
    IReadOnlyDictionary<string, string> ExtraParameters);
