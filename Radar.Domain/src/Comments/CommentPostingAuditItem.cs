/*
 * Outcome of one comment draft within a posting audit; it keeps only a hash and length of the
 * comment text, not the text.
 */
namespace Radar.Domain.Comments;

public sealed record CommentPostingAuditItem(
    string CommentDraftId,
    string? SourceFindingId,
    string? SourceQuestionId,
    CommentPostingStatus Status,
    CommentPostingTargetKind TargetKind,
    string? FilePath,
    int? LineNumber,
    string CommentTextHash,
    int CommentTextLength,
    PostedCommentRef? PostedComment,
    string? ErrorCode,
    string? ErrorMessage);
