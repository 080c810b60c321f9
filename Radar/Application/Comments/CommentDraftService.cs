/*
 * Loads the comment drafts of one saved review through the extraction service, narrows them with
 * the preview's filter, and joins the bodies of a chosen set into one text for copying. LoadAsync
 * wraps the extraction result in a list model and hands it to ApplyFilter. ApplyFilter can be
 * called again on a loaded model without extracting again. It returns a filtered copy, so the
 * caller still holds the unfiltered model.
 */
using Radar.Domain.Comments;

namespace Radar.Application.Comments;

/// <summary>
/// The comment drafts of one saved review, filtered for the preview, and their combined copy text.
/// </summary>
public sealed class CommentDraftService : ICommentDraftService
{
    private readonly ICommentExtractionService _extraction;

    public CommentDraftService(ICommentExtractionService extraction)
    {
        _extraction = extraction;
    }

    /// <summary>
    /// The model starts with IsMarkdownFallback set to false and carries any extraction error
    /// message through, and its drafts are filtered before it is returned.
    /// </summary>
    public async Task<CommentDraftListModel> LoadAsync(string reviewRunId, CommentDraftFilter filter, CancellationToken cancellationToken = default)
    {
        var extracted = await _extraction.ExtractAsync(reviewRunId, cancellationToken);
        var model = new CommentDraftListModel(
            extracted.ReviewRunId,
            extracted.HistoryEntry,
            extracted.Drafts,
            extracted.Groups,
            extracted.Messages,
            IsMarkdownFallback: false,
            extracted.ErrorMessage);
        return ApplyFilter(model, filter);
    }

    public CommentDraftListModel ApplyFilter(CommentDraftListModel model, CommentDraftFilter filter)
    {
        // Every condition must hold, and a blank text filter or a null Kind imposes nothing.
        // SearchText is a case-insensitive substring test over title, body and file path. File
        // path, severity, confidence and category must match in full, ignoring case. For example,
        // search "null" keeps a draft whose body mentions "Null", but a FilePath filter of "src"
        // does not keep "src/a.cs".
        var drafts = model.Drafts.Where(draft =>
            (string.IsNullOrWhiteSpace(filter.SearchText)
                || draft.Title.Contains(filter.SearchText, StringComparison.OrdinalIgnoreCase)
                || draft.Body.Contains(filter.SearchText, StringComparison.OrdinalIgnoreCase)
                || draft.FilePath.Contains(filter.SearchText, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.FilePath) || string.Equals(draft.FilePath, filter.FilePath, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.Severity) || string.Equals(draft.Severity, filter.Severity, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.Confidence) || string.Equals(draft.Confidence, filter.Confidence, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.Category) || string.Equals(draft.Category, filter.Category, StringComparison.OrdinalIgnoreCase))
            && (filter.Kind is null || draft.Kind == filter.Kind)
            && (!filter.SelectedOnly || draft.IsSelectedByDefault)
            && (!filter.DeeplyReviewedOnly || draft.SafetyMetadata.WasFileDeeplyReviewed)
            && (!filter.HideLowConfidenceOrSpeculative || (!draft.IsSpeculative && !draft.Confidence.Equals("Low", StringComparison.OrdinalIgnoreCase)))
            && (!filter.WithWarningsOnly || draft.Messages.Any(message => message.Severity is "Warning" or "Error")));
        // Only Drafts is replaced, so the groups and list messages keep their unfiltered values.
        return model with { Drafts = drafts.ToArray() };
    }

    public Task<CommentDraftCopyResult> CopyAsync(IReadOnlyList<CommentDraft> drafts, CommentDraftFormat format, CommentDraftGroupingOptions groupingOptions, CancellationToken cancellationToken)
    {
        // Bodies are trimmed and empty ones are dropped before joining with a blank line, so
        // bodies "a", " " and "b" give "a", a blank line, then "b".
        var text = string.Join(Environment.NewLine + Environment.NewLine, drafts.Select(draft => draft.Body.Trim()).Where(body => body.Length > 0));
        // When no text is left, the result is a failure with code NO-TEXT and a count of zero.
        return Task.FromResult(text.Length == 0
            ? new CommentDraftCopyResult(false, string.Empty, 0, format, "There is no comment text to copy.", "NO-TEXT")
            : new CommentDraftCopyResult(true, text, drafts.Count, format, $"{drafts.Count} comment(s) ready to copy.", string.Empty));
    }
}
