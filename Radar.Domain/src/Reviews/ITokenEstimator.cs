/*
 * Estimates tokens for plain text, a list of model messages, or a whole review context, each under
 * the same estimate options.
 */
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface ITokenEstimator
{
    ReviewTokenEstimate EstimateText(string text, TokenEstimateOptions options);
    ReviewTokenEstimate EstimateMessages(IReadOnlyList<ReviewModelMessage> messages, TokenEstimateOptions options);
    ReviewTokenEstimate EstimateContext(PullRequestReviewContext context, TokenEstimateOptions options);
}
