/*
 * Chunk purposes, and coverage levels declared from DeepReviewed down to NotProcessed.
 */
namespace Radar.Domain.Reviews;

public enum ReviewChunkPurpose
{
    Summary,
    DeepReviewCandidate,
    DeepReview,
    ConsolidationInput
}

public enum ReviewCoverageLevel
{
    DeepReviewed,
    Summarised,
    TriageOnly,
    MetadataOnly,
    Excluded,
    Truncated,
    Unavailable,
    NotProcessed
}
