/*
 * Describes a changed file three ways: what kind of file it is, how much of its content is used,
 * and why it was excluded. Unknown and None are the first members, so they are the default values
 * of these enums.
 */
namespace Radar.Domain.PullRequests;

public enum FileChangeClassification
{
    Unknown,
    Code,
    Test,
    Configuration,
    ProjectBuild,
    Documentation,
    Generated,
    LockFile,
    Binary,
    Large,
    Deleted,
    Renamed,
    Asset,
    DependencyManifest,
    Infrastructure,
    Script
}

public enum FileContentMode
{
    None,
    MetadataOnly,
    Diff,
    CurrentContent,
    Deleted,
    [Obsolete("Read FileChangeContext.WasTruncated instead; content keeps its true mode (Diff or CurrentContent) when truncated.")]
    Truncated,
    Unavailable
}

public enum FileExclusionReason
{
    None,
    Generated,
    Binary,
    OversizedFile,
    OversizedTotalContext,
    UnsupportedFileType,
    DeletedWithoutDiff,
    FolderChange,
    LockFile,
    ContentUnavailable,
    UserConfiguredExcludePattern
}
