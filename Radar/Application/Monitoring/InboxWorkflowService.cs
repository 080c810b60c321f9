/*
 * Turns a finished manual review run into the inbox entry for its pull request. The entry id is
 * built from source, repository id and pull request id, lowercased, so every later run of the same
 * pull request is upserted under the same id. The stored inbox is read first only to carry over
 * the entry's creation time, note and vote. Every other field is taken from the run and the
 * listing, and read, archived and snoozed state are reset, so the entry shows up again as unread.
 */
using Radar.Domain.Inbox;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.Monitoring;

/// <summary>
/// Reflects review runs in the inbox: one item per pull request, replaced by its latest run.
/// </summary>
public sealed class InboxWorkflowService
{
    private readonly IInboxStore _inboxStore;

    public InboxWorkflowService(IInboxStore inboxStore)
    {
        _inboxStore = inboxStore;
    }

    /// <summary>
    /// Records a finished manual run as <see cref="InboxItemType.ReviewReady"/> or
    /// <see cref="InboxItemType.ReviewFailed"/>; a cancelled run leaves the inbox as it was.
    /// </summary>
    public async Task RecordManualRunCompletionAsync(PullRequestSummary pullRequest, ReviewGenerationResult result, CancellationToken cancellationToken)
    {
        if (result.Run.Status == ReviewRunStatus.Cancelled)
        {
            return;
        }

        var id = ItemId(pullRequest);
        // A null result means this pull request has no entry yet: CreatedAt then falls back to now
        // and Note stays null.
        var existing = (await _inboxStore.LoadAsync(cancellationToken))
            .FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
        var now = DateTimeOffset.UtcNow;
        // A failed run may carry no review. The counts below then stay null rather than zero,
        // because each of them tests Review itself and not this list.
        var findings = result.Review?.Findings ?? [];

        // Severities are bucketed by name, ignoring case: Critical or Blocking, Major or
        // Important, Minor or Low; any other severity name lands in no count. The vote from the
        // current listing wins, and the stored vote is kept only when the listing has none.
        await _inboxStore.UpsertAsync(new InboxItem(
            Id: id,
            Type: result.IsSuccess ? InboxItemType.ReviewReady : InboxItemType.ReviewFailed,
            Source: pullRequest.Source,
            RepositoryName: pullRequest.RepositoryName,
            PullRequestId: pullRequest.PullRequestId,
            Title: pullRequest.Title,
            SourceBranch: pullRequest.SourceBranch,
            TargetBranch: pullRequest.TargetBranch,
            AuthorDisplayName: pullRequest.AuthorDisplayName,
            CreatedAt: existing?.CreatedAt ?? now,
            UpdatedAt: now,
            IsRead: false,
            IsArchived: false,
            SnoozedUntil: null,
            WebUrl: pullRequest.WebUrl,
            ApproximateSize: pullRequest.ApproximateSize,
            AddedLineCount: pullRequest.AddedLineCount,
            DeletedLineCount: pullRequest.DeletedLineCount,
            ReviewRunId: result.Run.Id,
            RiskLevel: result.Review?.RiskLevel.ToString(),
            BlockingCount: result.Review is null ? null : findings.Count(finding => IsSeverity(finding, "Critical", "Blocking")),
            ImportantCount: result.Review is null ? null : findings.Count(finding => IsSeverity(finding, "Major", "Important")),
            MinorCount: result.Review is null ? null : findings.Count(finding => IsSeverity(finding, "Minor", "Low")),
            QuestionCount: result.Review?.Questions.Count,
            ModelName: result.Run.Model,
            FailureReason: result.IsSuccess ? null : result.ErrorMessage,
            Note: existing?.Note,
            MyVote: pullRequest.MyVote ?? existing?.MyVote), cancellationToken);
    }

    /// <summary>
    /// For source S, repository id Repo1 and pull request 42 the id is "s:repo1:42"; ids that
    /// differ only by case map to the same entry.
    /// </summary>
    private static string ItemId(PullRequestSummary pullRequest)
        => $"{pullRequest.Source}:{pullRequest.RepositoryId}:{pullRequest.PullRequestId}".ToLowerInvariant();

    private static bool IsSeverity(ReviewFinding finding, params string[] names)
        => names.Any(name => string.Equals(finding.Severity, name, StringComparison.OrdinalIgnoreCase));
}
