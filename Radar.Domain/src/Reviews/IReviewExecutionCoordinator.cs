/*
 * Acquires a disposable handle for a review trigger; callers dispose it when the review ends.
 */
namespace Radar.Domain.Reviews;

public interface IReviewExecutionCoordinator
{
    Task<IDisposable> AcquireAsync(ReviewTrigger trigger, CancellationToken cancellationToken);
}
