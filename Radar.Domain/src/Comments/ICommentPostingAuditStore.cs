/*
 * Stores posting audit entries; the contract offers only appending and querying, with no update or
 * removal.
 */
namespace Radar.Domain.Comments;

public interface ICommentPostingAuditStore
{
    Task AppendAsync(CommentPostingAuditEntry entry, CancellationToken cancellationToken);
    Task<IReadOnlyList<CommentPostingAuditEntry>> QueryAsync(CommentPostingAuditQuery query, CancellationToken cancellationToken);
}
