using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Lets one review run at a time: a lease is handed out when the previous one is disposed.
/// </summary>
public sealed class ReviewExecutionCoordinator : IReviewExecutionCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IDisposable> AcquireAsync(ReviewTrigger trigger, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        return new Lease(_gate);
    }

    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}
