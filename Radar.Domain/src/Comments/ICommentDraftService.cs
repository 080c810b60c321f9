/*
 * Loads a review run's comment drafts through a filter, re-filters an already loaded list
 * synchronously, and copies chosen drafts with a format and grouping options.
 */
namespace Radar.Domain.Comments;

public interface ICommentDraftService
{
    Task<CommentDraftListModel> LoadAsync(string reviewRunId, CommentDraftFilter filter, CancellationToken cancellationToken = default);
    CommentDraftListModel ApplyFilter(CommentDraftListModel model, CommentDraftFilter filter);
    Task<CommentDraftCopyResult> CopyAsync(IReadOnlyList<CommentDraft> drafts, CommentDraftFormat format, CommentDraftGroupingOptions groupingOptions, CancellationToken cancellationToken);
}
