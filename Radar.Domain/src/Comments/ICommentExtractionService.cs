/*
 * Extracts comments from the review run named by its id, asynchronously.
 */
namespace Radar.Domain.Comments;

public interface ICommentExtractionService
{
    Task<CommentExtractionResult> ExtractAsync(string reviewRunId, CancellationToken cancellationToken);
}
