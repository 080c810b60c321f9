/*
 * Plans how a review context is chunked under a budget, depth and chunk planning options.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewChunkPlanner
{
    ReviewChunkPlan BuildPlan(
        PullRequestReviewContext context,
        ReviewBudget budget,
        ReviewDepth depth,
        ReviewChunkPlanningOptions options);
}
