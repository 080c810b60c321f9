/*
 * Classifies a finding's evidence by source, snippet kind, availability and confidence. Each enum
 * puts its empty member last, so a default value is Stage3Diff, UnifiedDiff, ExactDiffHunk or
 * High, never None, Unavailable or Unknown.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public enum ReviewEvidenceSource
{
    Stage3Diff,
    Stage3CurrentContent,
    Stage7FileSummary,
    ModelReportedHunk,
    Metadata,
    None
}

public enum ReviewEvidenceSnippetKind
{
    UnifiedDiff,
    AddedLines,
    RemovedLines,
    CurrentContentExcerpt,
    PreviousContentExcerpt,
    FileSummary,
    MetadataOnly,
    Unavailable
}

public enum ReviewEvidenceAvailability
{
    ExactDiffHunk,
    NearbyDiffHunk,
    FileExcerpt,
    FileSummaryOnly,
    MetadataOnly,
    Unavailable
}

public enum ReviewEvidenceConfidence
{
    High,
    Medium,
    Low,
    Unknown
}
