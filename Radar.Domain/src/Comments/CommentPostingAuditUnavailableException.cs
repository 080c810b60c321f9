namespace Radar.Domain.Comments;

/// <summary>
/// Raised when the local posting audit store exists but cannot be read safely.
/// </summary>
public sealed class CommentPostingAuditUnavailableException : Exception
{
    public CommentPostingAuditUnavailableException(
        string auditFilePath,
        string? preservedFilePath,
        Exception? innerException = null)
        : base(
            "Diffsift cannot verify posting history because the local audit file is unreadable. " +
            "Posting is blocked until it is repaired or removed.",
            innerException)
    {
        AuditFilePath = auditFilePath;
        PreservedFilePath = preservedFilePath;
    }

    public string AuditFilePath { get; }

    public string? PreservedFilePath { get; }
}
