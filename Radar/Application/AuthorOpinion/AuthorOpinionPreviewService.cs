/*
 * Looks up a saved author opinion by id and reads its Markdown pack according to what the history
 * entry says about the file. It packages the entry, the Markdown, its safe HTML and its sections,
 * plus any warnings, for the preview. An id that matches no saved opinion is the only failure. A
 * missing, unreadable or never-written pack still gives a successful result that carries the
 * history entry and one warning.
 */
using Radar.Application.Reviews;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Reviews;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Loads one saved author opinion for its preview: the history entry (readiness, counts, status), the
/// Markdown pack read from its file and rendered to safe HTML with its sections, and whether the file
/// is still there.
/// </summary>
public sealed class AuthorOpinionPreviewService : IAuthorOpinionPreviewService
{
    private readonly IAuthorOpinionHistoryStore _historyStore;
    private readonly IMarkdownPreviewRenderer _renderer;

    public AuthorOpinionPreviewService(IAuthorOpinionHistoryStore historyStore, IMarkdownPreviewRenderer renderer)
    {
        _historyStore = historyStore;
        _renderer = renderer;
    }

    public async Task<AuthorOpinionPreviewResult> LoadAsync(string opinionId, CancellationToken cancellationToken)
    {
        var entry = await AuthorOpinionLookup.FindAsync(_historyStore, opinionId, cancellationToken);
        if (entry is null)
        {
            // A blank id or an unknown one both make FindAsync return null, so both end here with
            // one error message and no preview model.
            return new AuthorOpinionPreviewResult(
                false,
                null,
                [new ReviewPreviewMessage("AUTHOR-OPINION-NOT-FOUND", "Error", $"No saved author opinion has the id '{opinionId}'.", string.Empty)]);
        }

        // The availability worked out from the history entry goes in first, and ReadPackAsync
        // returns the Markdown, or null, together with the availability to report.
        var (markdown, availability) = await ReviewRunLookup.ReadPackAsync(entry.OutputFilePath, AuthorOpinionLookup.FileAvailability(entry), cancellationToken);

        var messages = new List<ReviewPreviewMessage>();
        // Each unavailable state adds exactly one warning, with the file path or the run's error
        // message as its detail; any other availability adds no message.
        switch (availability)
        {
            case ReviewFileAvailability.Missing:
                messages.Add(new ReviewPreviewMessage("PACK-MISSING", "Warning", "The Markdown opinion pack file is missing; only the saved history entry is shown.", entry.OutputFilePath ?? string.Empty));
                break;
            case ReviewFileAvailability.Unreadable:
                messages.Add(new ReviewPreviewMessage("PACK-UNREADABLE", "Warning", "The Markdown opinion pack file could not be read; only the saved history entry is shown.", entry.OutputFilePath ?? string.Empty));
                break;
            case ReviewFileAvailability.PathNotRecorded:
                messages.Add(new ReviewPreviewMessage("PACK-PATH-NOT-RECORDED", "Warning", "This author opinion did not record where its Markdown pack was written.", string.Empty));
                break;
            case ReviewFileAvailability.NotGenerated:
                messages.Add(new ReviewPreviewMessage("PACK-NOT-GENERATED", "Warning", $"No Markdown opinion pack was written (status: {entry.Status}).", entry.ErrorMessage ?? string.Empty));
                break;
        }

        // HTML and sections are derived only when Markdown was read, so a missing pack gives null
        // HTML and an empty section list rather than rendering an empty string.
        var preview = new AuthorOpinionPreviewModel(
            entry.OpinionId,
            entry,
            availability,
            markdown,
            markdown is null ? null : _renderer.RenderToSafeHtml(markdown),
            markdown is null ? [] : _renderer.ExtractSections(markdown),
            messages,
            DateTimeOffset.UtcNow);
        return new AuthorOpinionPreviewResult(true, preview, messages);
    }
}
