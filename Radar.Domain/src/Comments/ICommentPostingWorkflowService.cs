/*
 * Builds a posting plan from a request and drafts, or posts them; unlike the planner, neither call
 * takes posting settings as a parameter.
 */
namespace Radar.Domain.Comments;

public interface ICommentPostingWorkflowService
{
    Task<CommentPostingPlan> BuildPlanAsync(
        CommentPostingRequest request,
        IReadOnlyList<CommentDraft> drafts,
        CancellationToken cancellationToken = default);

    Task<CommentPostingResult> PostAsync(
        CommentPostingRequest request,
        IReadOnlyList<CommentDraft> drafts,
        CancellationToken cancellationToken);
}
