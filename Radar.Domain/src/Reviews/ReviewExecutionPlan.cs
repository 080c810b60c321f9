using System.Collections.Generic;

namespace Radar.Domain.Reviews;

/// <summary>
/// Represents the dynamically calculated execution strategy for a specific PR review request.
/// </summary>
public sealed record ReviewExecutionPlan(
    ReviewExecutionMode Mode,
    ReviewDepth Depth,
    ReviewBudget Budget,
    ReviewChunkPlan ChunkPlan,
    bool CanUseSinglePass,
    bool RequiresMultiPass,
    bool HasSevereLimitations,
    IReadOnlyList<ReviewPlanningMessage> Messages,
    ReviewCoverageProjection CoverageProjection,
    ReviewTokenEstimate SinglePassEstimate,
    int EstimatedModelCalls);
