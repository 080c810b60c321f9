/*
 * Origins of a comment draft, each with an explicit value.
 */
namespace Radar.Domain.Comments;

public enum CommentDraftSource
{
    StructuredReviewResult = 0,
    MarkdownFallbackExtraction = 1,
    UserEditedDraft = 2
}
