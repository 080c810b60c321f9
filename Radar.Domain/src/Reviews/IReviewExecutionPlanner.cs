/*
 * Chooses a review execution plan synchronously from context, profile, provider settings, model
 * capabilities, depth and planning options.
 */
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.Reviews;

public interface IReviewExecutionPlanner
{
    ReviewExecutionPlan Plan(
        PullRequestReviewContext context,
        ReviewProfile profile,
        GenAiProviderSettings provider,
        ReviewModelCapabilities capabilities,
        ReviewDepth depth,
        ReviewPlanningOptions options);
}
