/*
 * Immutable records that describe the posting of comments to a pull request: the settings that
 * gate posting, what a source-control provider can accept, and where one comment will land.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.Comments;


public sealed record CommentPostingSettings(
    bool IsPostingEnabled,
    bool RequireFinalConfirmation,
    bool RequireAiAssistedMarker,
    bool PreventDuplicatePosting,
    bool AllowPrLevelFallback,
    bool AllowRepostWithConfirmation,
    CommentPostingFormat DefaultFormat,
    IReadOnlyList<string> BlockedSeverityOrConfidenceRules)
{
    /// <summary>
    /// Starting configuration: posting is off, each post needs final confirmation and an
    /// AI-assisted marker, duplicates are prevented, reposting is refused, and the list of blocked
    /// severity or confidence rules is empty.
    /// </summary>
    public static CommentPostingSettings Default { get; } = new(
        IsPostingEnabled: false,
        RequireFinalConfirmation: true,
        RequireAiAssistedMarker: true,
        PreventDuplicatePosting: true,
        AllowPrLevelFallback: true,
        AllowRepostWithConfirmation: false,
        DefaultFormat: CommentPostingFormat.AzureDevOpsMarkdownWithAiMarker,
        BlockedSeverityOrConfidenceRules: []);

    /// <summary>
    /// This sits outside the positional parameters, so it is true unless set, including in Default,
    /// and it changes only through an object initializer or a with expression.
    /// </summary>
    public bool IncludeRelatedFindingMetadata { get; init; } = true;
}

public sealed record CommentPostingCapability(
    string SourceProviderName,
    SourceControlProviderType SourceProviderType,
    bool SupportsCommentPosting,
    bool SupportsPrLevelComments,
    bool SupportsFileLevelComments,
    bool SupportsLineLevelComments,
    bool SupportsThreadStatus,
    bool RequiresWritePermission,
    IReadOnlyList<string> Limitations);

public sealed record CommentPostingTarget(
    PullRequestRef PullRequest,
    CommentPostingTargetKind Kind,
    string? FilePath,
    int? LineNumber,
    string? HunkReference,
    string? AzureDevOpsThreadContextJson,
    string DisplayTarget,
    IReadOnlyList<CommentPostingValidationMessage> Messages);
