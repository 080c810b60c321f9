/*
 * Scores and selects risky files from a chunk plan for a review depth.
 */
namespace Radar.Domain.Reviews;

public interface IRiskyFileSelector
{
    IReadOnlyList<ReviewRiskScore> SelectRiskyFiles(
        ReviewChunkPlan chunkPlan,
        ReviewDepth depth,
        ReviewRiskSelectionOptions options);
}
