/*
 * Keeps an append-only audit of comment posting runs in a JSON file beside the settings file,
 * through an AtomicJsonFileStore. AppendAsync adds each entry inside the store's update callback,
 * without deduplicating or trimming, and logs only after the update has finished. QueryAsync reads
 * the whole file, narrows it by whichever query fields are set and returns the newest matches. The
 * two methods treat damage differently. An append continues on a fresh list once the damaged file
 * has been set aside, while a query throws CommentPostingAuditUnavailableException whenever the
 * file is unreadable.
 */
using Microsoft.Extensions.Logging;
using Radar.Domain.Comments;
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;
using Radar.Persistence.Common;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radar.Persistence.CommentPostingAudit;

public sealed class JsonCommentPostingAuditStore : ICommentPostingAuditStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ISettingsPathProvider _pathProvider;
    private readonly ILogger<JsonCommentPostingAuditStore> _logger;
    private readonly AtomicJsonFileStore _fileStore;

    public JsonCommentPostingAuditStore(
        ISettingsPathProvider pathProvider,
        ILogger<JsonCommentPostingAuditStore> logger)
    {
        _pathProvider = pathProvider;
        _logger = logger;
        _fileStore = new AtomicJsonFileStore(logger);
    }

    private string AuditFilePath
    {
        get
        {
            // A settings path with no folder part, such as a bare file name, gives an empty
            // directory, so the audit file falls back to the process's current directory.
            var directory = Path.GetDirectoryName(_pathProvider.SettingsFilePath);
            return Path.Combine(string.IsNullOrWhiteSpace(directory) ? Environment.CurrentDirectory : directory, "comment-posting-audit.json");
        }
    }

    public async Task AppendAsync(CommentPostingAuditEntry entry, CancellationToken cancellationToken)
    {
        await _fileStore.UpdateAsync<IReadOnlyList<CommentPostingAuditEntry>, bool>(
            AuditFilePath,
            JsonOptions,
            read =>
            {
                // Without a preserved copy, appending would overwrite the only record, so the
                // append fails. With a preserved copy, it goes on from read.Value or an empty
                // list.
                if (read.IsCorrupt)
                {
                    if (read.PreservedCorruptFilePath is null)
                    {
                        throw new CommentPostingAuditUnavailableException(AuditFilePath, null, read.Error);
                    }

                    _logger.LogError(
                        "Comment posting audit file was corrupt and was set aside at {PreservedFilePath}. A fresh audit file starts with this entry.",
                        read.PreservedCorruptFilePath);
                }

                var entries = (read.Value ?? Array.Empty<CommentPostingAuditEntry>()).ToList();

                entries.Add(entry);
                return (entries, true);
            },
            cancellationToken);

        // Reached only if the update did not throw.
        _logger.LogInformation(
            "Comment posting audit entry appended for review run {ReviewRunId} and posting run {PostingRunId}.",
            entry.ReviewRunId,
            entry.PostingRunId);
    }

    public async Task<IReadOnlyList<CommentPostingAuditEntry>> QueryAsync(
        CommentPostingAuditQuery query,
        CancellationToken cancellationToken)
    {
        var read = await _fileStore.ReadAsync<IReadOnlyList<CommentPostingAuditEntry>>(
            AuditFilePath,
            JsonOptions,
            cancellationToken);

        // Any damage throws here, even when a copy was preserved, so callers never receive results
        // from a damaged audit.
        if (read.IsCorrupt)
        {
            _logger.LogError(
                "Comment posting audit file is unreadable. Posting safety checks will fail closed. Preserved file: {PreservedFilePath}",
                read.PreservedCorruptFilePath ?? "(unavailable)");
            throw new CommentPostingAuditUnavailableException(
                AuditFilePath,
                read.PreservedCorruptFilePath,
                read.Error);
        }

        IEnumerable<CommentPostingAuditEntry> entries = read.Value ?? Array.Empty<CommentPostingAuditEntry>();
        // Each filter applies only when its query field is set, and an entry must pass every
        // filter that applies.
        if (!string.IsNullOrWhiteSpace(query.ReviewRunId))
        {
            entries = entries.Where(entry =>
                string.Equals(entry.ReviewRunId, query.ReviewRunId, StringComparison.OrdinalIgnoreCase));
        }

        if (query.PullRequest is { } pullRequest)
        {
            entries = entries.Where(entry => SamePullRequest(entry.PullRequest, pullRequest));
        }

        if (!string.IsNullOrWhiteSpace(query.CommentDraftId))
        {
            // An entry matches if any one of its items carries the draft id, compared ignoring
            // case.
            entries = entries.Where(entry => entry.Items.Any(item =>
                string.Equals(item.CommentDraftId, query.CommentDraftId, StringComparison.OrdinalIgnoreCase)));
        }

        if (!string.IsNullOrWhiteSpace(query.CommentTextHash))
        {
            entries = entries.Where(entry => entry.Items.Any(item =>
                string.Equals(item.CommentTextHash, query.CommentTextHash, StringComparison.OrdinalIgnoreCase)));
        }

        // A MaxResults of 0 or less means 100. A value of 5 returns at most the 5 newest entries
        // by StartedAt.
        var maxResults = query.MaxResults <= 0 ? 100 : query.MaxResults;
        return entries
            .OrderByDescending(entry => entry.StartedAt)
            .Take(maxResults)
            .ToArray();
    }

    /// <summary>
    /// Organization URL, project and repository id compare ignoring case, and the pull request id
    /// must be equal. Source is not compared.
    /// </summary>
    private static bool SamePullRequest(PullRequestRef left, PullRequestRef right)
    {
        return string.Equals(left.OrganizationUrl, right.OrganizationUrl, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Project, right.Project, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.RepositoryId, right.RepositoryId, StringComparison.OrdinalIgnoreCase)
            && left.PullRequestId == right.PullRequestId;
    }
}
