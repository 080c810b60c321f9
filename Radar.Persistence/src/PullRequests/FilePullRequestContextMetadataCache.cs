/*
 * Keeps all pull request context metadata as one JSON list in pr-context-metadata-cache.json
 * beside the settings file. LoadAllAsync reads the whole list and treats a missing value or a
 * corrupt file as empty. SaveAsync upserts through the atomic store's read-modify-write update,
 * keeping one entry per pull request in a fixed sort order.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;
using Radar.Persistence.Common;

namespace Radar.Persistence.PullRequests;

public sealed class FilePullRequestContextMetadataCache : IPullRequestContextMetadataCache
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ISettingsPathProvider _pathProvider;
    private readonly ILogger<FilePullRequestContextMetadataCache> _logger;
    private readonly AtomicJsonFileStore _fileStore;

    public FilePullRequestContextMetadataCache(ISettingsPathProvider pathProvider, ILogger<FilePullRequestContextMetadataCache> logger)
    {
        _pathProvider = pathProvider;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    public async Task<IReadOnlyList<PullRequestContextMetadata>> LoadAllAsync(CancellationToken cancellationToken)
    {
        var read = await _fileStore.ReadAsync<List<PullRequestContextMetadata>>(CacheFilePath, JsonOptions, cancellationToken);
        if (read.IsCorrupt)
        {
            // A corrupt cache is only logged. The empty list returned below lets later saves
            // rebuild it, because SaveAsync also starts from an empty list when the read has no
            // value.
            _logger.LogWarning("PR context metadata cache was unreadable and will be regenerated.");
        }

        return read.Value ?? new List<PullRequestContextMetadata>();
    }

    public Task SaveAsync(PullRequestContextMetadata metadata, CancellationToken cancellationToken)
    {
        return _fileStore.UpdateAsync<List<PullRequestContextMetadata>, bool>(
            CacheFilePath,
            JsonOptions,
            read =>
            {
                // Drops any entry for the same pull request, appends the new one, then sorts by
                // repository name ignoring case and by descending id. For example, "beta" #5,
                // "Alpha" #3 and "alpha" #9 end up as alpha #9, Alpha #3, beta #5.
                var items = (read.Value ?? new List<PullRequestContextMetadata>())
                    .Where(item => !SamePullRequest(item, metadata))
                    .Append(metadata)
                    .OrderBy(item => item.RepositoryName, StringComparer.OrdinalIgnoreCase)
                    .ThenByDescending(item => item.PullRequestId)
                    .ToList();

                return (items, true);
            },
            cancellationToken);
    }

    private string CacheFilePath => Path.Combine(
        Path.GetDirectoryName(_pathProvider.SettingsFilePath)!,
        "pr-context-metadata-cache.json");

    /// <summary>
    /// Identity ignores RepositoryName. It compares source, organization, project and repository
    /// id, the text fields ignoring case, plus the numeric pull request id.
    /// </summary>
    private static bool SamePullRequest(PullRequestContextMetadata left, PullRequestContextMetadata right)
    {
        return left.Source == right.Source
            && string.Equals(left.Organization, right.Organization, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Project, right.Project, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.RepositoryId, right.RepositoryId, StringComparison.OrdinalIgnoreCase)
            && left.PullRequestId == right.PullRequestId;
    }
}
