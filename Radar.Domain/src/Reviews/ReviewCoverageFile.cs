/*
 * Records how well one file path is covered, with a reason and an optional token estimate that
 * defaults to null.
 */
namespace Radar.Domain.Reviews;
public sealed record ReviewCoverageFile(string FilePath, ReviewCoverageLevel Level, string Reason, int? EstimatedTokens = null);
