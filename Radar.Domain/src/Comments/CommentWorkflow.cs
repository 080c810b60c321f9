/*
 * Declares immutable records for comment drafts: an extraction outcome, grouping and filter
 * settings, and a list model that repeats the outcome's run id, history entry, drafts, groups,
 * messages and error fields.
 */
using Radar.Domain.Reviews;

namespace Radar.Domain.Comments;

public sealed record CommentExtractionResult(
    bool IsSuccess,
    string? ReviewRunId,
    ReviewHistoryEntry? HistoryEntry,
    IReadOnlyList<CommentDraft> Drafts,
    IReadOnlyList<CommentDraftGroup> Groups,
    IReadOnlyList<CommentDraftValidationMessage> Messages,
    string? ErrorMessage);

/// <summary>
/// Both switches default to true, so a bare instance turns on file grouping and headings.
/// </summary>
public sealed record CommentDraftGroupingOptions(
    bool GroupByFile = true,
    bool IncludeGroupHeadings = true);

/// <summary>
/// Every criterion defaults to null or false.
/// </summary>
public sealed record CommentDraftFilter(
    string? SearchText = null,
    string? FilePath = null,
    string? Severity = null,
    string? Confidence = null,
    string? Category = null,
    CommentDraftKind? Kind = null,
    bool SelectedOnly = false,
    bool DeeplyReviewedOnly = false,
    bool HideLowConfidenceOrSpeculative = false,
    bool WithWarningsOnly = false);

/// <summary>
/// Carries a markdown-fallback flag where the extraction outcome has its success flag.
/// </summary>
public sealed record CommentDraftListModel(
    string? ReviewRunId,
    ReviewHistoryEntry? HistoryEntry,
    IReadOnlyList<CommentDraft> Drafts,
    IReadOnlyList<CommentDraftGroup> Groups,
    IReadOnlyList<CommentDraftValidationMessage> Messages,
    bool IsMarkdownFallback,
    string? ErrorMessage);
