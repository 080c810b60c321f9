/*
 * Answers duplicate checks from a local audit store and appends posting runs to it.
 * HasPostedDraftAsync scans every stored item for the pull request. RecordAsync turns a posting
 * result into one audit entry by pairing each outcome with its plan item.
 */
using Radar.Domain.Comments;
using Radar.Domain.PullRequests;

namespace Radar.Application.Comments;

/// <summary>
/// Records every posting run in the local audit log and answers whether a draft, or the same text,
/// was already posted to a pull request.
/// </summary>
public sealed class CommentPostingAuditService : ICommentPostingAuditService
{
    private readonly ICommentPostingAuditStore _store;

    public CommentPostingAuditService(ICommentPostingAuditStore store)
    {
        _store = store;
    }

    public async Task<bool> HasPostedDraftAsync(string reviewRunId, PullRequestRef pullRequest, string commentDraftId, string commentTextHash, CancellationToken cancellationToken)
    {
        // MaxResults is int.MaxValue so that the whole stored history of this pull request is
        // scanned.
        var entries = await _store.QueryAsync(new CommentPostingAuditQuery(PullRequest: pullRequest, MaxResults: int.MaxValue), cancellationToken);
        // A match needs Posted status plus either the same draft id or the same text hash, both
        // compared ignoring case; items with any other status never count.
        return entries.SelectMany(entry => entry.Items).Any(item =>
            item.Status == CommentPostingStatus.Posted &&
            (string.Equals(item.CommentDraftId, commentDraftId, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(item.CommentTextHash, commentTextHash, StringComparison.OrdinalIgnoreCase)));
    }

    public Task RecordAsync(CommentPostingPlan plan, CommentPostingResult result, CommentPostingRequest request, CommentPostingSettings settings, CancellationToken cancellationToken)
    {
        var items = result.Items.Select(outcome =>
        {
            // Outcomes are paired with plan items by draft id, and the first match wins. With no
            // match, the item records an Unsupported target, an empty hash and a length of zero.
            var planned = plan.Items.FirstOrDefault(item => string.Equals(item.CommentDraftId, outcome.CommentDraftId, StringComparison.OrdinalIgnoreCase));
            return new CommentPostingAuditItem(
                outcome.CommentDraftId,
                planned?.SourceFindingId,
                planned?.SourceQuestionId,
                outcome.Status,
                planned?.Target.Kind ?? CommentPostingTargetKind.Unsupported,
                planned?.Target.FilePath,
                planned?.Target.LineNumber,
                planned?.PreviewTextHash ?? string.Empty,
                planned?.PreviewText.Length ?? 0,
                outcome.PostedComment,
                outcome.ErrorCode,
                outcome.ErrorMessage);
        }).ToArray();

        // The run is marked confirmed only when the user confirmed both the final post and the
        // external change; the local user name is stored with the entry.
        return _store.AppendAsync(
            new CommentPostingAuditEntry(
                result.PostingRunId,
                result.ReviewRunId,
                result.PullRequest,
                plan.SourceProviderName,
                plan.SourceProviderType,
                result.StartedAt,
                result.CompletedAt,
                Environment.UserName,
                settings.IsPostingEnabled,
                request.UserConfirmedFinalPost && request.UserConfirmedExternalMutation,
                items,
                result.Messages),
            cancellationToken);
    }
}
