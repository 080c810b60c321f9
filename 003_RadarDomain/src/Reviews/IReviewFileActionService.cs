namespace Radar.Domain.Reviews;

public interface IReviewFileActionService
{
    Task<ReviewFileActionResult> OpenFileAsync(string reviewRunId, CancellationToken cancellationToken);
    Task<ReviewFileActionResult> OpenFolderAsync(string reviewRunId, CancellationToken cancellationToken);
}
