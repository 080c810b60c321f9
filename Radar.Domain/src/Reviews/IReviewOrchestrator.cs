/*
 * Generates a review from a request, asynchronously.
 */
namespace Radar.Domain.Reviews;

public interface IReviewOrchestrator
{
    Task<ReviewGenerationResult> GenerateReviewAsync(
        ReviewGenerationRequest request,
        CancellationToken cancellationToken);
}
