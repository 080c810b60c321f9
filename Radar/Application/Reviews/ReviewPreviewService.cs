/*
 * Builds the preview of a saved run from its history entry plus whatever pack text can be read.
 * ReviewRunLookup finds the entry and reads the file, and this class turns the resulting
 * availability into warnings and hands the text to the Markdown renderer.
 */
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Loads one saved review for its preview: the history entry, the Markdown pack read from its file,
/// the pack rendered to safe HTML with its sections, and whether the file is still there.
/// </summary>
public sealed class ReviewPreviewService : IReviewPreviewService
{
    private readonly IReviewHistoryStore _historyStore;
    private readonly IMarkdownPreviewRenderer _renderer;

    public ReviewPreviewService(IReviewHistoryStore historyStore, IMarkdownPreviewRenderer renderer)
    {
        _historyStore = historyStore;
        _renderer = renderer;
    }

    public async Task<ReviewPreviewResult> LoadAsync(string reviewRunId, CancellationToken cancellationToken = default)
    {
        var entry = await ReviewRunLookup.FindAsync(_historyStore, reviewRunId, cancellationToken);
        // An unknown id is the only case that returns an unsuccessful result. It carries no model
        // and a single error message.
        if (entry is null)
        {
            return new ReviewPreviewResult(
                false,
                null,
                [new ReviewPreviewMessage("REVIEW-NOT-FOUND", "Error", $"No saved review has the id '{reviewRunId}'.", string.Empty)]);
        }

        var run = entry.Run;
        // The availability returned here, not the one passed in, decides the warnings below.
        var (pack, availability) = await ReviewRunLookup.ReadPackAsync(run.OutputFilePath, ReviewRunLookup.FileAvailability(run), cancellationToken);
        // When no pack text was read, rendering and section extraction still run, on empty text.
        var markdown = pack ?? string.Empty;

        var messages = new List<ReviewPreviewMessage>();
        // Availability values that have no case here add no message.
        switch (availability)
        {
            case ReviewFileAvailability.Missing:
                messages.Add(new ReviewPreviewMessage("PACK-MISSING", "Warning", "The Markdown pack file is missing; the saved review is shown from history.", run.OutputFilePath));
                break;
            case ReviewFileAvailability.Unreadable:
                messages.Add(new ReviewPreviewMessage("PACK-UNREADABLE", "Warning", "The Markdown pack file could not be read; the saved review is shown from history.", run.OutputFilePath));
                break;
            case ReviewFileAvailability.PathNotRecorded:
                messages.Add(new ReviewPreviewMessage("PACK-PATH-NOT-RECORDED", "Warning", "This review did not record where its Markdown pack was written.", string.Empty));
                break;
            case ReviewFileAvailability.NotGenerated:
                messages.Add(new ReviewPreviewMessage("PACK-NOT-GENERATED", "Warning", $"No Markdown pack was written for this review (status: {run.Status}).", run.ErrorMessage ?? string.Empty));
                break;
        }

        var preview = new ReviewPreviewModel(
            run.Id,
            entry,
            availability,
            markdown,
            _renderer.RenderToSafeHtml(markdown),
            _renderer.ExtractSections(markdown),
            messages,
            DateTimeOffset.UtcNow);
        // The same message list goes into the model and onto the result, and warnings do not make
        // the result unsuccessful.
        return new ReviewPreviewResult(true, preview, messages);
    }
}
