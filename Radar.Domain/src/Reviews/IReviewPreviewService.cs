/*
 * Loads a preview of a stored review run by its id.
 */
namespace Radar.Domain.Reviews;

public interface IReviewPreviewService
{
    Task<ReviewPreviewResult> LoadAsync(string reviewRunId, CancellationToken cancellationToken = default);
}
