/*
 * Immutable set of limits for one review depth: pass counts, consolidation input, model calls,
 * risky files and chunk budget ratio.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewDepthProfile(
    ReviewDepth Depth,
    int MaxSummaryPasses,
    int MaxDeepReviewPasses,
    int MaxConsolidationInputSummaries,
    int MaxEstimatedModelCalls,
    int MaxRiskyFilesForDeepReview,
    decimal TargetChunkBudgetRatio);
