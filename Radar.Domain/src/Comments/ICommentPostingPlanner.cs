/*
 * Builds a posting plan asynchronously from a request, the drafts to post and the posting
 * settings.
 */
namespace Radar.Domain.Comments;

public interface ICommentPostingPlanner
{
    Task<CommentPostingPlan> BuildPlanAsync(
        CommentPostingRequest request,
        IReadOnlyList<CommentDraft> drafts,
        CommentPostingSettings settings,
        CancellationToken cancellationToken);
}
