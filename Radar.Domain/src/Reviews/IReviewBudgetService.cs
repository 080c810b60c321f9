/*
 * Maps a review depth to a depth profile and builds a budget from provider settings, model
 * capabilities, depth and planning options.
 */
using Radar.Domain.GenAI;
using Radar.Domain.Settings;

namespace Radar.Domain.Reviews;

public interface IReviewBudgetService
{
    ReviewDepthProfile GetDepthProfile(ReviewDepth depth);
    ReviewBudget BuildBudget(GenAiProviderSettings provider, ReviewModelCapabilities capabilities, ReviewDepth depth, ReviewPlanningOptions options);
}
