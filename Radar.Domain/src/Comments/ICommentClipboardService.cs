/*
 * Copies already formatted draft text in a chosen format; the caller passes how many drafts the
 * text holds.
 */
namespace Radar.Domain.Comments;

public interface ICommentClipboardService
{
    Task<CommentDraftCopyResult> CopyAsync(
        string text,
        CommentDraftFormat format,
        int draftCount,
        CancellationToken cancellationToken);
}
