/*
 * Keeps a capped history of author opinion entries in a JSON file beside the settings file, read
 * and rewritten through an AtomicJsonFileStore. SaveAsync inserts or replaces one entry inside the
 * store's update callback. The load methods read the whole file, then filter, sort newest first
 * and cut the list to a count. Both paths pass the read result through UnwrapForContinuation, so a
 * damaged file that was set aside is logged, reported to the corruption notifier and treated as
 * the read's value or an empty history. A damaged file that could not be set aside stops a save
 * but not a load.
 */
using Microsoft.Extensions.Logging;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Diagnostics;
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;
using Radar.Persistence.Common;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radar.Persistence.AuthorOpinionHistory;

public sealed class JsonAuthorOpinionHistoryStore : IAuthorOpinionHistoryStore
{
    /// <summary>
    /// Identifies this store in the corruption notices it reports.
    /// </summary>
    public const string StoreName = "author-opinion-history";

    /// <summary>
    /// Web defaults give camelCase property names, and the converter writes enums as their names
    /// rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ISettingsPathProvider _pathProvider;
    private readonly IStoreCorruptionNotifier _corruptionNotifier;
    private readonly ILogger<JsonAuthorOpinionHistoryStore> _logger;
    private readonly AtomicJsonFileStore _fileStore;

    public JsonAuthorOpinionHistoryStore(
        ISettingsPathProvider pathProvider,
        IStoreCorruptionNotifier corruptionNotifier,
        ILogger<JsonAuthorOpinionHistoryStore> logger)
    {
        _pathProvider = pathProvider;
        _corruptionNotifier = corruptionNotifier;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    public Task SaveAsync(AuthorOpinionHistoryEntry entry, CancellationToken cancellationToken)
    {
        return _fileStore.UpdateAsync<IReadOnlyList<AuthorOpinionHistoryEntry>, bool>(
            GetHistoryPath(),
            JsonOptions,
            read =>
            {
                // Saving over an unreadable file that was not moved aside would replace its
                // contents, so the save is refused. If the file was set aside, the save starts
                // from whatever value the read produced.
                if (read.IsCorrupt && read.PreservedCorruptFilePath is null)
                {
                    throw new InvalidOperationException(
                        "The author opinion history file exists but could not be read, so Diffsift did not overwrite it.",
                        read.Error);
                }

                // Opinion ids match ignoring case, so an entry whose id differs only in letter
                // case replaces the earlier one at its position.
                var entries = UnwrapForContinuation(read).ToList();
                var existingIndex = entries.FindIndex(candidate =>
                    string.Equals(candidate.OpinionId, entry.OpinionId, StringComparison.OrdinalIgnoreCase));
                if (existingIndex >= 0)
                {
                    entries[existingIndex] = entry;
                }
                else
                {
                    entries.Add(entry);
                }

                // Keeps only the 250 newest entries by StartedAt. With 250 stored and a new id
                // added, the oldest of the 251 is dropped, which is the new entry itself if it
                // started before all the others.
                entries = entries
                    .OrderByDescending(candidate => candidate.StartedAt)
                    .Take(250)
                    .ToList();
                return (entries, true);
            },
            cancellationToken);
    }

    /// <summary>
    /// A count of zero or less gives an empty list, because Take returns nothing in that case.
    /// </summary>
    public async Task<IReadOnlyList<AuthorOpinionHistoryEntry>> LoadRecentAsync(int count, CancellationToken cancellationToken)
    {
        var entries = await LoadAllAsync(cancellationToken);
        return entries
            .OrderByDescending(entry => entry.StartedAt)
            .Take(count)
            .ToArray();
    }

    /// <summary>
    /// Matching goes through SamePullRequest, so entries from another Source never match even when
    /// the other fields agree.
    /// </summary>
    public async Task<IReadOnlyList<AuthorOpinionHistoryEntry>> LoadForPullRequestAsync(
        PullRequestRef pullRequest,
        int count,
        CancellationToken cancellationToken)
    {
        var entries = await LoadAllAsync(cancellationToken);
        return entries
            .Where(entry => SamePullRequest(entry.PullRequest, pullRequest))
            .OrderByDescending(entry => entry.StartedAt)
            .Take(count)
            .ToArray();
    }

    private async Task<IReadOnlyList<AuthorOpinionHistoryEntry>> LoadAllAsync(CancellationToken cancellationToken)
    {
        var read = await _fileStore.ReadAsync<IReadOnlyList<AuthorOpinionHistoryEntry>>(
            GetHistoryPath(),
            JsonOptions,
            cancellationToken);
        return UnwrapForContinuation(read);
    }

    private IReadOnlyList<AuthorOpinionHistoryEntry> UnwrapForContinuation(
        JsonFileReadResult<IReadOnlyList<AuthorOpinionHistoryEntry>> read)
    {
        if (read.IsCorrupt)
        {
            _logger.LogError(
                "Author opinion history was damaged and set aside. Diffsift restarted the history file. Preserved file: {PreservedFilePath}",
                read.PreservedCorruptFilePath ?? "(unavailable)");
            _corruptionNotifier.Report(new StoreCorruptionNotice(
                "HIST-1703",
                StoreName,
                GetHistoryPath(),
                read.PreservedCorruptFilePath,
                DateTimeOffset.UtcNow));
        }

        // A null value becomes an empty list, so callers never receive null.
        return read.Value ?? Array.Empty<AuthorOpinionHistoryEntry>();
    }

    private string GetHistoryPath()
    {
        // The history file lives in the same folder as the settings file.
        return Path.Combine(Path.GetDirectoryName(_pathProvider.SettingsFilePath)!, "author-opinion-history.json");
    }

    /// <summary>
    /// The text fields compare ignoring case, while Source and the pull request id must be exactly
    /// equal.
    /// </summary>
    private static bool SamePullRequest(PullRequestRef left, PullRequestRef right)
    {
        return left.Source == right.Source
            && string.Equals(left.OrganizationUrl, right.OrganizationUrl, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Project, right.Project, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.RepositoryId, right.RepositoryId, StringComparison.OrdinalIgnoreCase)
            && left.PullRequestId == right.PullRequestId;
    }
}
