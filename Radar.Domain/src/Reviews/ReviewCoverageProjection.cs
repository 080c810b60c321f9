using System.Collections.Generic;

namespace Radar.Domain.Reviews;

/// <summary>
/// A dry-run projection of what a specific orchestration plan will yield vs. what the PR contains.
/// </summary>
public sealed record ReviewCoverageProjection(
    int DeepReviewFileCount,
    int SummarisedFileCount,
    int TriageOnlyFileCount,
    int ExcludedFileCount,
    int TruncatedFileCount,
    int UnavailableFileCount,
    IReadOnlyList<string> Notes);
