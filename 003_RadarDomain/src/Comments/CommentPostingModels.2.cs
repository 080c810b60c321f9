using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;

namespace Radar.Domain.Comments;

public enum CommentPostingFormat
{
    PlainTextWithAiMarker,
    AzureDevOpsMarkdownWithAiMarker,
    CompactMarkdownWithAiMarker,
    DetailedMarkdownWithAiMarker
}

public enum CommentPostingTargetKind
{
    PullRequestLevel,
    FileLevel,
    LineLevel,
    Unsupported
}

public enum CommentPostingStatus
{
    Planned,
    Blocked,
    Skipped,
    Posting,
    Posted,
    Failed,
    DuplicatePrevented
}

public sealed record CommentPostingRequest(
    string ReviewRunId,
    PullRequestRef PullRequest,
    IReadOnlyList<string> SelectedCommentDraftIds,
    CommentPostingFormat Format,
    bool DryRun,
    bool AllowExperimental,
    bool ShowPreferredCommentsHint,
    bool SuppressResolvedComments = false);

public sealed record CommentPostingPlan(
    string PostingPlanId,
    string ReviewRunId,
    PullRequestRef PullRequest,
    IReadOnlyList<CommentPostingPlanItem> Items,
    bool CanPost,
    IReadOnlyList<string> BlockingReasons,
    CommentPostingFormat Format,
    CommentPostingCapability Capability);

public sealed record CommentPostingPlanItem(
    string PostingItemId,
    string CommentDraftId,
    string Title,
    string TargetFilePath,
    CommentPostingTargetKind FallbackTargetKind,
    CommentPostingStatus Status,
    string? Reason,
    string RenderedCommentText,
    string CommentTextHash,
    string IdempotencyKey,
    bool IsDryRun,
    CommentPostingLocation? Location,
    ReviewEvidence? Evidence = null);

public sealed record CommentPostingSettings(
    bool Enabled,
    bool AllowExperimental,
    CommentPostingFormat Format,
    bool DryRunFirst,
    bool SupportsWorkItemLinks,
    bool SupportsAttachments,
    bool SupportsSuggestedChanges,
    bool SupportsAcceptOrRejectTracking,
    bool SupportsMetricsTracking,
    bool SupportsPreferredCommentsHint,
    string? PluginIdOverride);

public sealed record CommentPostingResult(
    string PostingPlanId,
    IReadOnlyList<CommentPostingItemResult> Items,
    int PostedCount,
    int FailedCount,
    int SkippedCount,
    int BlockedCount,
    int DuplicatePreventedCount);

public sealed record CommentPostingItemResult(
    string PostingItemId,
    string CommentDraftId,
    CommentPostingStatus Status,
    string? ProviderCommentId,
    string? ProviderThreadId,
    Uri? ProviderCommentUrl,
    string? DiagnosticMessage);

public sealed record CommentPostingCapability(
    bool SupportsPreview,
    bool SupportsPullRequestLevelComments,
    bool SupportsFileLevelComments,
    bool SupportsLineLevelComments,
    bool SupportsSuggestedChanges,
    bool SupportsAttachments,
    bool SupportsWorkItemLinks,
    bool SupportsAcceptOrReject,
    bool SupportsMetricsTracking,
    bool SupportsPreferredCommentsHint,
    string? ProviderName);
