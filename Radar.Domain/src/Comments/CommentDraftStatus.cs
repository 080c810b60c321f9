/*
 * Status values for a comment draft, each with an explicit value.
 */
namespace Radar.Domain.Comments;

public enum CommentDraftStatus
{
    NotCopied = 0,
    Copied = 1,
    Edited = 2,
    Deselected = 3,
    CopyFailed = 4
}
