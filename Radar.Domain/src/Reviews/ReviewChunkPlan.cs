using System.Collections.Generic;
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

/// <summary>
/// Represents the distribution of a PR's files into manageable, token-bounded shards.
/// </summary>
public sealed record ReviewChunkPlan(
    IReadOnlyList<ReviewChunk> Chunks,
    IReadOnlyList<FileChangeContext> SummaryOnlyFiles,
    IReadOnlyList<FileChangeContext> ExcludedFiles,
    ReviewTokenEstimate TotalEstimate,
    IReadOnlyList<ReviewPlanningMessage> Messages);
