using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.Domain.Comments;

/// <summary>
/// Read-only preview of the external comments that would be posted.
/// Does not mutate source-control state by itself.
/// </summary>
public sealed record CommentPostingPlan(
    string Id,
    string ReviewRunId,
    PullRequestRef PullRequest,
    string SourceProviderName,
    SourceControlProviderType SourceProviderType,
    IReadOnlyList<CommentPostingPlanItem> Items,
    IReadOnlyList<CommentPostingValidationMessage> Messages,
    bool RequiresFinalConfirmation,
    bool HasBlockedItems,
    bool HasWarnings,
    DateTimeOffset CreatedAt);

/// <summary>
/// Per-draft (or per-finding/per-question) preview entry.
/// </summary>
public sealed record CommentPostingPlanItem(
    string Id,
    string? CommentDraftId,
    string? SourceFindingId,
    string? SourceQuestionId,
    CommentPostingTarget Target,
    string PreviewText,
    string PreviewTextHash,
    bool IsSelected,
    bool IsEligible,
    bool IsDuplicate,
    bool RequiresRepostConfirmation,
    IReadOnlyList<CommentPostingValidationMessage> Messages);
