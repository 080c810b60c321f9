/*
 * Validation result for a comment draft: code, severity, message, and optional detail.
 */
namespace Radar.Domain.Comments;

public sealed record CommentDraftValidationMessage(
    string Code,
    string Severity,
    string Message,
    string? Detail = null);
