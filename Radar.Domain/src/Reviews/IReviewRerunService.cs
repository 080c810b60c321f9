/*
 * Creates a rerun request from a past review run's id.
 */
namespace Radar.Domain.Reviews;

public interface IReviewRerunService
{
    Task<ReviewRerunRequest> CreateRerunRequestAsync(string reviewRunId, CancellationToken cancellationToken = default);
}
