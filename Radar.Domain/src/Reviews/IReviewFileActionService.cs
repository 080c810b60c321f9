/*
 * Opens a review run's output file or a folder for it, reporting the outcome as a result.
 */
namespace Radar.Domain.Reviews;

public interface IReviewFileActionService
{
    Task<ReviewFileActionResult> OpenFileAsync(string reviewRunId, CancellationToken cancellationToken = default);
    Task<ReviewFileActionResult> OpenFolderAsync(string reviewRunId, CancellationToken cancellationToken);
}
