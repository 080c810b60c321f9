/*
 * Loads, validates, saves and resets the application settings JSON file through
 * AtomicJsonFileStore. On load, a missing file gives in-memory defaults, while a corrupt file
 * throws. After a successful read, Normalize repairs nulls and out-of-range values field by field
 * against RadarSettingsDefaults. On save, NormalizeForSave applies the same repairs, also trims
 * and de-duplicates user-entered lists, and then runs the validator before anything is written.
 * I/O and permission failures are rethrown as InvalidOperationException with a user-facing
 * message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Radar.Domain.Comments;
using Radar.Domain.Settings;
using Radar.Domain.Validation;
using Radar.Persistence.Common;

namespace Radar.Persistence.Settings;

public sealed class FileSettingsService : ISettingsService
{
    /// <summary>
    /// Web defaults give camelCase property names. The enum converter writes enums as their names
    /// instead of numbers, and such names must also appear in the file when it is read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly ISettingsPathProvider _pathProvider;
    private readonly IRadarSettingsValidator _validator;
    private readonly ILogger<FileSettingsService> _logger;
    private readonly AtomicJsonFileStore _fileStore;
    public FileSettingsService(ISettingsPathProvider pathProvider, IRadarSettingsValidator validator, ILogger<FileSettingsService> logger)
    {
        _pathProvider = pathProvider;
        _validator = validator;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    /// <summary>
    /// A missing file is not created here; it only exists after the first SaveAsync.
    /// </summary>
    public async Task<RadarSettings> LoadAsync(CancellationToken cancellationToken)
    {
        var load = await _fileStore.ReadAsync<RadarSettings>(_pathProvider.SettingsFilePath, JsonOptions, cancellationToken);
        if (load.Status == JsonFileReadStatus.Missing)
        {
            _logger.LogInformation("Settings file not found. Returning in-memory defaults.");
            return RadarSettingsDefaults.Create();
        }

        if (load.IsCorrupt)
        {
            _logger.LogError(load.Error, "Settings load failed from {SettingsFilePath}", _pathProvider.SettingsFilePath);
            throw new InvalidOperationException("Diffsift could not load local settings. Check the Diagnostics page for the settings path.", load.Error);
        }

        _logger.LogInformation("Settings loaded from {SettingsFilePath}", _pathProvider.SettingsFilePath);
        // A file that deserializes to null (for example, the literal null) falls back to defaults.
        // Normalization then replaces any missing or out-of-range values in a partially filled
        // file.
        return Normalize(load.Value ?? RadarSettingsDefaults.Create());
    }

    public async Task<SaveSettingsResult> SaveAsync(RadarSettings settings, CancellationToken cancellationToken)
    {
        // Normalizing before validating means whitespace, duplicates and out-of-range numbers are
        // repaired silently, and the validator only sees what would actually be stored.
        settings = NormalizeForSave(settings);
        var validation = _validator.Validate(settings);
        if (!validation.IsValid)
        {
            _logger.LogWarning("Settings validation failed with {ValidationCount} messages.", validation.Messages.Count);
            // Validation failure is reported through the result rather than thrown, so the caller
            // can show the messages.
            return new SaveSettingsResult(false, validation, "Please fix the validation errors before saving.");
        }

        var path = _pathProvider.SettingsFilePath;
        try
        {
            await _fileStore.WriteAsync(path, settings, JsonOptions, cancellationToken);
            _logger.LogInformation("Settings saved to {SettingsFilePath}", path);
            return new SaveSettingsResult(true, validation, "Settings saved.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Settings save failed to {SettingsFilePath}", path);
            throw new InvalidOperationException("Diffsift could not save local settings. Check folder permissions and try again.", ex);
        }
    }

    /// <summary>
    /// Validates the settings exactly as given, with no normalization, so its result can differ
    /// from what SaveAsync would report for the same input.
    /// </summary>
    public Task<ValidationResult> ValidateAsync(RadarSettings settings, CancellationToken cancellationToken)
        => Task.FromResult(_validator.Validate(settings));

    /// <summary>
    /// Deleting the file makes the next LoadAsync return defaults. A file that is already absent is
    /// not an error.
    /// </summary>
    public Task ResetAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (File.Exists(_pathProvider.SettingsFilePath))
            {
                File.Delete(_pathProvider.SettingsFilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Settings reset failed for {SettingsFilePath}", _pathProvider.SettingsFilePath);
            throw new InvalidOperationException("Diffsift could not reset local settings. Check folder permissions and try again.", ex);
        }

        _logger.LogInformation("Settings reset.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each numeric setting outside its accepted range falls back to the default rather than being
    /// clamped. For example, an AzureDevOps PageSize of 0 or 300 becomes the default, while 100 is
    /// kept. An empty DefaultTargetBranches list is likewise replaced by the default list.
    /// </summary>
    private static RadarSettings Normalize(RadarSettings settings)
    {
        var defaults = RadarSettingsDefaults.Create();
        var azureDevOps = settings.AzureDevOps with
        {
            Repositories = settings.AzureDevOps.Repositories ?? Array.Empty<string>(),
            ExcludedRepositories = settings.AzureDevOps.ExcludedRepositories ?? Array.Empty<string>(),
            DefaultTargetBranches = settings.AzureDevOps.DefaultTargetBranches is { Count: > 0 }
                ? settings.AzureDevOps.DefaultTargetBranches
                : defaults.AzureDevOps.DefaultTargetBranches,
            PageSize = settings.AzureDevOps.PageSize is >= 1 and <= 250 ? settings.AzureDevOps.PageSize : defaults.AzureDevOps.PageSize,
            RequestTimeoutSeconds = settings.AzureDevOps.RequestTimeoutSeconds is >= 5 and <= 300
                ? settings.AzureDevOps.RequestTimeoutSeconds
                : defaults.AzureDevOps.RequestTimeoutSeconds
        };
        var normalized = settings with { AzureDevOps = azureDevOps };
        normalized = normalized with { ReviewPackContext = NormalizeReviewPackContext(settings.ReviewPackContext, defaults.ReviewPackContext ?? ReviewPackContextSettings.Default) };
        normalized = normalized with { SourceControl = NormalizeSourceControl(settings.SourceControl, defaults.SourceControl) };
        normalized = normalized with { CommentPosting = NormalizeCommentPosting(settings.CommentPosting, defaults.CommentPosting ?? CommentPostingSettings.Default) };
        normalized = normalized with { Monitoring = NormalizeMonitoring(settings.Monitoring) };
        return normalized;
    }

    /// <summary>
    /// The three AzureDevOps lists are taken from the raw input before Normalize substitutes
    /// defaults. As a result, a saved empty DefaultTargetBranches list stays empty in the file, and
    /// only LoadAsync replaces it with the defaults.
    /// </summary>
    private static RadarSettings NormalizeForSave(RadarSettings settings)
    {
        var repositories = NormalizeList(settings.AzureDevOps.Repositories);
        var excludedRepositories = NormalizeList(settings.AzureDevOps.ExcludedRepositories);
        var defaultTargetBranches = NormalizeList(settings.AzureDevOps.DefaultTargetBranches);

        var normalized = Normalize(settings);
        return normalized with
        {
            AzureDevOps = normalized.AzureDevOps with
            {
                Repositories = repositories,
                ExcludedRepositories = excludedRepositories,
                DefaultTargetBranches = defaultTargetBranches
            },
            SourceControl = NormalizeSourceControlForSave(settings.SourceControl, normalized.SourceControl),
            CommentPosting = NormalizeCommentPosting(settings.CommentPosting, normalized.CommentPosting ?? CommentPostingSettings.Default),
            Monitoring = NormalizeMonitoring(settings.Monitoring)
        };
    }

    /// <summary>
    /// Drops blank entries, trims the rest, and keeps the first of any case-insensitive duplicates.
    /// For example, [" main", "Main", "", "dev"] becomes ["main", "dev"]. A null input yields an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<string> NormalizeList(IEnumerable<string>? values)
        => values?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
           ?? new List<string>();

    private static ReviewPackContextSettings NormalizeReviewPackContext(ReviewPackContextSettings? settings, ReviewPackContextSettings defaults)
    {
        // Each limit is checked on its own, so one zero or negative value is replaced by its
        // default without affecting the others.
        settings ??= defaults;
        return settings with
        {
            MaxEvidenceSnippetLines = settings.MaxEvidenceSnippetLines > 0 ? settings.MaxEvidenceSnippetLines : defaults.MaxEvidenceSnippetLines,
            MaxEvidenceSnippetCharacters = settings.MaxEvidenceSnippetCharacters > 0 ? settings.MaxEvidenceSnippetCharacters : defaults.MaxEvidenceSnippetCharacters,
            MaxFindingVerificationRequests = settings.MaxFindingVerificationRequests > 0 ? settings.MaxFindingVerificationRequests : defaults.MaxFindingVerificationRequests
        };
    }

    private static SourceControlSettings NormalizeSourceControl(SourceControlSettings? settings, SourceControlSettings defaults)
    {
        settings ??= defaults;
        // Providers are normalized first, so a provider with a null or whitespace name is trimmed
        // to "" and then dropped. A null provider list becomes empty.
        var normalized = settings with { Providers = settings.Providers?
            .Select(NormalizeSourceProvider)
            .Where(provider => !string.IsNullOrWhiteSpace(provider.Name))
            .ToList()
            ?? new List<SourceControlProviderSettings>() };
        return normalized;
    }

    private static SourceControlSettings NormalizeSourceControlForSave(SourceControlSettings? settings, SourceControlSettings defaults)
    {
        settings = NormalizeSourceControl(settings, defaults);
        return settings with
        {
            Providers = settings.Providers.Select(provider =>
            {
                var normalized = NormalizeSourceProvider(provider);
                return normalized with
                {
                    DefaultTargetBranches = NormalizeList(provider.DefaultTargetBranches),
                    Repositories = provider.Repositories
                        .Where(repository => !string.IsNullOrWhiteSpace(repository.Name))
                        .Select(repository => repository with
                        {
                            Name = repository.Name.Trim(),
                            Id = string.IsNullOrWhiteSpace(repository.Id) ? null : repository.Id.Trim(),
                            Owner = string.IsNullOrWhiteSpace(repository.Owner) ? null : repository.Owner.Trim(),
                            IncludeBranches = NormalizeList(repository.IncludeBranches),
                            ExcludeBranches = NormalizeList(repository.ExcludeBranches)
                        })
                        .DistinctBy(repository => $"{repository.Owner}/{repository.Name}", StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    ExtraParameters = provider.ExtraParameters
                        .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                        .ToDictionary(pair => pair.Key.Trim(), pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                };
            }).ToList()
        };
    }

    /// <summary>
    /// The provider limits use their own ranges and fallbacks rather than RadarSettingsDefaults.
    /// For example, a PageSize of 150 becomes 50 because the range stops at 100, and a timeout of 3
    /// seconds becomes 60.
    /// </summary>
    private static SourceControlProviderSettings NormalizeSourceProvider(SourceControlProviderSettings provider)
    {
        var normalized = provider with { Name = provider.Name?.Trim() ?? "" };
        normalized = normalized with { BaseUrl = string.IsNullOrWhiteSpace(provider.BaseUrl) ? null : provider.BaseUrl.Trim() };
        normalized = normalized with { OrganizationOrOwner = string.IsNullOrWhiteSpace(provider.OrganizationOrOwner) ? null : provider.OrganizationOrOwner.Trim() };
        normalized = normalized with { Project = string.IsNullOrWhiteSpace(provider.Project) ? null : provider.Project.Trim() };
        normalized = normalized with { Repositories = provider.Repositories ?? Array.Empty<SourceRepositorySettings>() };
        normalized = normalized with { DefaultTargetBranches = provider.DefaultTargetBranches is { Count: > 0 } ? provider.DefaultTargetBranches : new[] { "main", "master", "develop" } };
        normalized = normalized with { PageSize = provider.PageSize is >= 1 and <= 100 ? provider.PageSize : 50 };
        normalized = normalized with { RequestTimeoutSeconds = provider.RequestTimeoutSeconds is >= 5 and <= 300 ? provider.RequestTimeoutSeconds : 60 };
        normalized = normalized with { ExtraParameters = provider.ExtraParameters ?? new Dictionary<string, string>() };
        return normalized;
    }

    private static MonitoringSettings NormalizeMonitoring(MonitoringSettings? settings)
    {
        // A poll interval that is not one of the allowed values is reset to the default, not moved
        // to the nearest allowed value.
        settings ??= MonitoringSettings.Default;
        var normalized = settings with
        {
            PollIntervalMinutes = MonitoringSettings.AllowedPollIntervalMinutes.Contains(settings.PollIntervalMinutes)
                ? settings.PollIntervalMinutes
                : MonitoringSettings.Default.PollIntervalMinutes
        };
        // Rules with blank repository names are dropped, names are trimmed, and the first rule
        // wins for names that match ignoring case. A null rule list becomes empty.
        normalized = normalized with { RepositoryRules = settings.RepositoryRules
            ?.Where(rule => !string.IsNullOrWhiteSpace(rule.RepositoryName))
            .Select(rule => rule with { RepositoryName = rule.RepositoryName.Trim() })
            .DistinctBy(rule => rule.RepositoryName, StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<MonitoringRepositoryRule>() };

        return normalized;
    }

    private static CommentPostingSettings NormalizeCommentPosting(CommentPostingSettings? settings, CommentPostingSettings defaults)
    {
        // A missing section takes the supplied defaults. The blocked-rule list is then cleaned the
        // same way as the other user-entered lists.
        settings ??= defaults;
        return settings with
        {
            BlockedSeverityOrConfidenceRules = NormalizeList(settings.BlockedSeverityOrConfidenceRules)
        };
    }
}
