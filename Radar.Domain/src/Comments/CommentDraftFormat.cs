/*
 * Formats a comment draft can take, each with an explicit value.
 */
namespace Radar.Domain.Comments;

public enum CommentDraftFormat
{
    PlainText = 0,
    AzureDevOpsMarkdown = 1,
    CompactMarkdown = 2,
    DetailedMarkdown = 3,
    CommentWithReference = 4,
    CommentWithContext = 5
}
