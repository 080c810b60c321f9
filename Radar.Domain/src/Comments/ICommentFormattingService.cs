/*
 * Formats one draft or a list of drafts into copy results; only the list form takes grouping
 * options.
 */
namespace Radar.Domain.Comments;

public interface ICommentFormattingService
{
    CommentDraftCopyResult FormatSingle(CommentDraft draft, CommentDraftFormat format);
    CommentDraftCopyResult FormatMany(IReadOnlyList<CommentDraft> drafts, CommentDraftFormat format, CommentDraftGroupingOptions groupingOptions);
}
