/*
 * Audits comment posting: checks whether a draft, identified by id and text hash, was already
 * posted for a run and pull request, and records a plan's result with its request and settings.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Comments;

public interface ICommentPostingAuditService
{
    Task<bool> HasPostedDraftAsync(
        string reviewRunId,
        PullRequestRef pullRequest,
        string commentDraftId,
        string commentTextHash,
        CancellationToken cancellationToken);

    Task RecordAsync(
        CommentPostingPlan plan,
        CommentPostingResult result,
        CommentPostingRequest request,
        CommentPostingSettings settings,
        CancellationToken cancellationToken);
}
