/*
 * Persists review history entries as one JSON array in review-history.json beside the settings
 * file. SaveAsync and SetArchivedAsync change it through the atomic store's read-modify-write
 * update, while the load methods read the whole file and then filter, order and trim in memory.
 * Every path passes through UnwrapForContinuation, which turns a corrupt read into an empty list
 * after logging it and reporting a corruption notice. Updates refuse to continue over a corrupt
 * file that has no preserved copy, so damaged contents are never replaced without one.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Radar.Domain.Diagnostics;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;
using Radar.Persistence.Common;

namespace Radar.Persistence.ReviewHistory;

public sealed class JsonReviewHistoryStore : IReviewHistoryStore
{
    /// <summary>
    /// Store identity used in the corruption notice (`HIST-1703`) for the review history: a
    /// corrupt file is set aside (<see cref="JsonFileReadResult{T}.PreservedCorruptFilePath"/>),
    /// loaded as empty, and reported through <see cref="IStoreCorruptionNotifier"/>.
    /// </summary>
    public const string StoreName = "review-history";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ISettingsPathProvider _pathProvider;
    /// <summary>
    /// Receives a notice each time a corrupt history read is unwrapped, on loads and on updates
    /// alike.
    /// </summary>
    private readonly IStoreCorruptionNotifier _corruptionNotifier;
    private readonly ILogger<JsonReviewHistoryStore> _logger;
    private readonly AtomicJsonFileStore _fileStore;

    public JsonReviewHistoryStore(
        ISettingsPathProvider pathProvider,
        IStoreCorruptionNotifier corruptionNotifier,
        ILogger<JsonReviewHistoryStore> logger)
    {
        _pathProvider = pathProvider;
        _corruptionNotifier = corruptionNotifier;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    public Task SaveAsync(ReviewHistoryEntry entry, CancellationToken cancellationToken)
    {
        return _fileStore.UpdateAsync<IReadOnlyList<ReviewHistoryEntry>, bool>(
            GetHistoryPath(),
            JsonOptions,
            read =>
            {
                if (read.IsCorrupt && read.PreservedCorruptFilePath is null)
                {
                    // Never silently restart over an unreadable-but-present file: that would
                    // destroy the operator's only evidence without leaving a preserved copy.
                    throw new InvalidOperationException("The review history file exists but could not be read, so Diffsift did not overwrite it.", read.Error);
                }

                // A corrupt file that was preserved continues here as an empty list, so the
                // history restarts with just this entry.
                var entries = UnwrapForContinuation(read).ToList();
                // Entries are keyed by run id ignoring case. Saving a run that is already present
                // replaces it in place instead of adding a duplicate.
                var existingIndex = entries.FindIndex(candidate =>
                    string.Equals(candidate.Run.Id, entry.Run.Id, StringComparison.OrdinalIgnoreCase));

                if (existingIndex >= 0)
                {
                    entries[existingIndex] = entry;
                }
                else
                {
                    entries.Add(entry);
                }

                // Keeps only the 250 most recently started runs. With 250 stored and a newer run
                // added, the 251 are ordered newest first and the oldest is dropped; a new entry
                // older than all 250 would be dropped itself.
                entries = entries.OrderByDescending(candidate => candidate.Run.StartedAt).Take(250).ToList();
                return (entries, true);
            },
            cancellationToken);
    }

    public Task<bool> SetArchivedAsync(string reviewRunId, bool archived, CancellationToken cancellationToken)
    {
        return _fileStore.UpdateAsync<IReadOnlyList<ReviewHistoryEntry>, bool>(
            GetHistoryPath(),
            JsonOptions,
            read =>
            {
                if (read.IsCorrupt && read.PreservedCorruptFilePath is null)
                {
                    throw new InvalidOperationException("The review history file exists but could not be read, so Diffsift did not overwrite it.", read.Error);
                }

                var entries = UnwrapForContinuation(read).ToList();
                var index = entries.FindIndex(candidate =>
                    string.Equals(candidate.Run.Id, reviewRunId, StringComparison.OrdinalIgnoreCase));
                // An unknown run id leaves the list as read and yields false to the caller.
                if (index < 0)
                {
                    return (entries, false);
                }

                // The with-expression produces a copy of the record in which only IsArchived
                // differs.
                entries[index] = entries[index] with { IsArchived = archived };
                return (entries, true);
            },
            cancellationToken);
    }

    public async Task<IReadOnlyList<ReviewHistoryEntry>> LoadRecentAsync(int count, CancellationToken cancellationToken)
    {
        var entries = await LoadAllAsync(cancellationToken);
        // Orders by StartedAt, newest first. A count of zero or less yields an empty array.
        return entries.OrderByDescending(entry => entry.Run.StartedAt).Take(count).ToArray();
    }

    public async Task<IReadOnlyList<ReviewHistoryEntry>> LoadForPullRequestAsync(PullRequestRef pullRequest, int count, CancellationToken cancellationToken)
    {
        var entries = await LoadAllAsync(cancellationToken);
        // Filtering comes before ordering and Take, so count limits the matches for this pull
        // request rather than the whole history.
        return entries
            .Where(entry => SamePullRequest(entry.Run.PullRequest, pullRequest))
            .OrderByDescending(entry => entry.Run.StartedAt)
            .Take(count)
            .ToArray();
    }

    private async Task<IReadOnlyList<ReviewHistoryEntry>> LoadAllAsync(CancellationToken cancellationToken)
    {
        var read = await _fileStore.ReadAsync<IReadOnlyList<ReviewHistoryEntry>>(
            GetHistoryPath(),
            JsonOptions,
            cancellationToken);
        return UnwrapForContinuation(read);
    }

    /// <summary>
    /// Shared by loads and updates. A corrupt read is logged and reported with the history path and
    /// the preserved copy's path, which may be null, and then yields an empty list; a read with no
    /// value also yields an empty list.
    /// </summary>
    private IReadOnlyList<ReviewHistoryEntry> UnwrapForContinuation(JsonFileReadResult<IReadOnlyList<ReviewHistoryEntry>> read)
    {
        if (read.IsCorrupt)
        {
            _logger.LogError("Review history was damaged and set aside. Diffsift restarted the history file. Preserved file: {PreservedFilePath}", read.PreservedCorruptFilePath ?? "(unavailable)");
            // The operator gets a corruption notice carrying the preserved-file path.
            _corruptionNotifier.Report(new StoreCorruptionNotice("HIST-1703", StoreName, GetHistoryPath(), read.PreservedCorruptFilePath, DateTimeOffset.UtcNow));
        }

        return read.Value ?? Array.Empty<ReviewHistoryEntry>();
    }

    private string GetHistoryPath()
    {
        return Path.Combine(
            Path.GetDirectoryName(_pathProvider.SettingsFilePath)!,
            "review-history.json");
    }

    /// <summary>
    /// Two references are the same pull request when source and pull request id are equal and
    /// organization URL, project and repository id match ignoring case.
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
