/*
 * Client for a review model: sends completion requests, tests connectivity, and reports its
 * capabilities synchronously.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.GenAI;

public interface IReviewModelClient
{
    Task<ReviewModelResponse> CompleteAsync(ReviewModelRequest request, CancellationToken cancellationToken);
    Task<ProviderConnectivityTestResult> TestConnectionAsync(CancellationToken cancellationToken);
    ReviewModelCapabilities GetCapabilities();
}
