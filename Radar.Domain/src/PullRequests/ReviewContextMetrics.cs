namespace Radar.Domain.PullRequests;

/// <summary>
/// Lightweight statistics representing the size and shape of a PR review context.
/// These metrics are intended for future telemetry, UI display, and feedback loops.
/// No assumptions are made about how this data is later persisted or rendered.
/// </summary>
public sealed record ReviewContextMetrics(
    int TotalFiles,
    int IncludedFileCount,
    int ExcludedFileCount,
    int CommitCount,
    int IterationCount,
    int TotalIncludedCharacters,
    int TotalExcludedCharacters,
    int? TotalAdditions,
    int? TotalDeletions,
    bool WasAnyFileTruncated,
    bool WasTotalContextTruncated,
    string ApproximateSizeLabel)
{
    /// <summary>
    /// Total number of files included in the context (after filtering).
    /// </summary>
    public int TotalFiles { get; init; } = TotalFiles;

    /// <summary>
    /// Number of files actually included in the review context.
    /// Typically matches TotalFiles unless future filtering is applied.
    /// </summary>
    public int IncludedFileCount { get; init; } = IncludedFileCount;

    /// <summary>
    /// Number of files excluded due to size limits or other future filtering rules.
    /// </summary>
    public int ExcludedFileCount { get; init; } = ExcludedFileCount;

    /// <summary>
    /// Number of commits associated with the pull request.
    /// </summary>
    public int CommitCount { get; init; } = CommitCount;

    /// <summary>
    /// Number of iterations (if available from the platform).
    /// </summary>
    public int IterationCount { get; init; } = IterationCount;

    /// <summary>
    /// Total number of characters included across all file contents.
    /// </summary>
    public int TotalIncludedCharacters { get; init; } = TotalIncludedCharacters;

    /// <summary>
    /// Total number of characters excluded due to size limits.
    /// </summary>
    public int TotalExcludedCharacters { get; init; } = TotalExcludedCharacters;

    /// <summary>
    /// Total additions reported by the PR (when available).
    /// </summary>
    public int? TotalAdditions { get; init; } = TotalAdditions;

    /// <summary>
    /// Total deletions reported by the PR (when available).
    /// </summary>
    public int? TotalDeletions { get; init; } = TotalDeletions;

    /// <summary>
    /// Whether any file content was truncated.
    /// </summary>
    public bool WasAnyFileTruncated { get; init; } = WasAnyFileTruncated;

    /// <summary>
    /// Whether the overall context was truncated due to limits.
    /// </summary>
    public bool WasTotalContextTruncated { get; init; } = WasTotalContextTruncated;

    /// <summary>
    /// A rough size classification of the context (e.g., "small", "medium", "large").
    /// This is intentionally approximate and not token-based.
    /// </summary>
    public string ApproximateSizeLabel { get; init; } = ApproximateSizeLabel;
}
