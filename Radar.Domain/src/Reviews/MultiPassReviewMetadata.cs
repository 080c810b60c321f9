/*
 * Immutable records describing a review run: per-category file counts, each pass's status and
 * token use, and the overall plan.
 */
namespace Radar.Domain.Reviews;

/// <summary>
/// NotProcessedFiles defaults to zero, so callers may omit it.
/// </summary>
public sealed record ReviewCoverageSummary(
    int DeeplyReviewedFiles,
    int SummarisedFiles,
    int TriageOnlyFiles,
    int MetadataOnlyFiles,
    int ExcludedFiles,
    int TruncatedFiles,
    int UnavailableFiles,
    int NotProcessedFiles = 0);

public sealed record ReviewPassMetadata(
    string Id,
    ReviewPassType Type,
    ReviewPassStatus Status,
    string Title,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int? EstimatedInputTokens,
    int? PromptTokens,
    int? CompletionTokens,
    string? Message);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record MultiPassReviewMetadata(
    ReviewExecutionMode Mode,
    ReviewDepth Depth,
    ReviewCoverageSummary Coverage,
    IReadOnlyList<ReviewCoverageFile> Files,
    IReadOnlyList<ReviewPassMetadata> Passes,
    int? EstimatedInputTokens,
    int? EstimatedModelCalls,
    IReadOnlyList<string> PlanningMessages);
