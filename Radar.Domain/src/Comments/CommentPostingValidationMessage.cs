/*
 * Coded message with a severity string, optional detail and an optional link to one comment draft.
 */
namespace Radar.Domain.Comments;

public sealed record CommentPostingValidationMessage(
    string Code,
    string Severity,
    string Message,
    string? Detail,
    string? CommentDraftId);
