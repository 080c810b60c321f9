/*
 * Positional record describing one changed file: paths, change type, classification, content mode,
 * optional content or diff, counts, inclusion and truncation status; only VisibleExtent has a
 * default, null.
 */
namespace Radar.Domain.PullRequests;

public sealed record FileChangeContext(
    string Path,
    string OriginalPath,
    string ChangeType,
    FileChangeClassification Classification,
    FileContentMode ContentMode,
    string? ContentOrDiff,
    int? Additions,
    int? Deletions,
    int? CharacterCount,
    bool IsIncluded,
    FileExclusionReason? ExclusionReason,
    string? ExclusionDetail,
    bool WasTruncated,
    string? TruncationReason,
    string? VisibleExtent = null);
