using Radar.Application.Browser;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Opens a saved review's Markdown pack, or the folder holding it, with the operating system's opener.
/// </summary>
public sealed class ReviewFileActionService : IReviewFileActionService
{
    private readonly IReviewHistoryStore _historyStore;

    public ReviewFileActionService(IReviewHistoryStore historyStore)
    {
        _historyStore = historyStore;
    }

    public Task<ReviewFileActionResult> OpenFileAsync(string reviewRunId, CancellationToken cancellationToken = default)
        => OpenAsync(reviewRunId, openFolder: false, cancellationToken);

    public Task<ReviewFileActionResult> OpenFolderAsync(string reviewRunId, CancellationToken cancellationToken)
        => OpenAsync(reviewRunId, openFolder: true, cancellationToken);

    private async Task<ReviewFileActionResult> OpenAsync(string reviewRunId, bool openFolder, CancellationToken cancellationToken)
    {
        var entry = await ReviewRunLookup.FindAsync(_historyStore, reviewRunId, cancellationToken);
        if (entry is null)
        {
            return new ReviewFileActionResult(false, "This review is no longer in the history.", null);
        }

        var path = entry.Run.OutputFilePath;
        var availability = ReviewRunLookup.FileAvailability(entry.Run);
        if (openFolder)
        {
            path = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetDirectoryName(path) ?? string.Empty;
            if (!Directory.Exists(path))
            {
                return new ReviewFileActionResult(false, "The output folder for this review no longer exists.", path);
            }
        }
        else if (availability != ReviewFileAvailability.Available)
        {
            return new ReviewFileActionResult(false, $"The Markdown pack cannot be opened: {availability}.", path);
        }

        try
        {
            SystemOpener.Open(path);
            return new ReviewFileActionResult(true, openFolder ? "Opened the output folder." : "Opened the Markdown pack.", path);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new ReviewFileActionResult(false, $"The system could not open {path}: {exception.Message}", path);
        }
    }
}
