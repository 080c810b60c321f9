/*
 * Records for comment drafts built from a review run, their per-file groups, and the result of
 * copying them. Each draft carries safety metadata and validation messages, and two computed flags
 * read them when deciding about posting.
 */
namespace Radar.Domain.Comments;

using Radar.Domain.Reviews;

public sealed record CommentDraft(
    string Id,
    string ReviewRunId,
    CommentDraftKind Kind,
    CommentDraftSource Source,
    string SourceFindingId,
    string SourceQuestionId,
    string FilePath,
    int? LineNumber,
    string HunkReference,
    string Severity,
    string Confidence,
    string Category,
    string Title,
    string Body,
    string SuggestedComment,
    bool IsCopyReady,
    bool IsSpeculative,
    bool IsSelectedByDefault,
    CommentDraftSafetyMetadata SafetyMetadata,
    IReadOnlyList<CommentDraftValidationMessage> Messages,
    ReviewFindingEvidence? Evidence = null,
    bool IncludeEvidenceInCopiedText = false)
{
    /// <summary>
    /// Needs some non-blank text in either SuggestedComment or Body, and no suspected secret; a
    /// blank suggestion with a non-blank Body still counts.
    /// </summary>
    public bool IsPostable => (!string.IsNullOrWhiteSpace(SuggestedComment) || !string.IsNullOrWhiteSpace(Body)) && !SafetyMetadata.ContainsPotentialSecret;

    /// <summary>
    /// Independent of IsPostable: the draft must be copy-ready, not speculative and free of
    /// unsupported line references.
    /// </summary>
    public bool IsEligibleForPosting => IsCopyReady && !IsSpeculative && !SafetyMetadata.ContainsUnsupportedLineReference;
}

public sealed record CommentDraftGroup(
    string GroupKey,
    string DisplayName,
    string FilePath,
    IReadOnlyList<CommentDraft> Drafts,
    int SelectedCount,
    int CopiedCount,
    IReadOnlyList<CommentDraftValidationMessage> Messages);

public sealed record CommentDraftCopyResult(
    bool IsSuccess,
    string CopiedText,
    int DraftCount,
    CommentDraftFormat Format,
    string Message,
    string ErrorCode);
