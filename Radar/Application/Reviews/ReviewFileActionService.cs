/*
 * Finds a review run in the history store and asks the operating system to open its Markdown pack
 * or the folder holding it. The steps run in order: lookup, then the availability or directory
 * check, then SystemOpener. A missing run, an unavailable pack, a missing folder and the two
 * caught opener exceptions all come back as messages. The result reports success only when an
 * executable was returned.
 */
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
            // An id not found in the history gives a failed result with no path.
            return new ReviewFileActionResult(false, "This review is no longer in the history.", null);
        }

        // Folder mode is chosen by the caller; availability is computed from the run for the file
        // case.
        var opened = OpenPack(entry.Run.OutputFilePath, ReviewRunLookup.FileAvailability(entry.Run), openFolder, "this review", "Markdown pack");
        // Success means the opener returned an executable. The message and path are passed through
        // either way.
        return new ReviewFileActionResult(opened.Executable is not null, opened.Message, opened.Path);
    }

    /// <summary>Opens the pack, or the folder holding it; without an <c>Executable</c> the message says why it was not opened.</summary>
    internal static (string Message, string Path, string? Executable) OpenPack(
        string? outputFilePath,
        ReviewFileAvailability availability,
        bool openFolder,
        string subject,
        string packName)
    {
        var path = outputFilePath ?? string.Empty;
        if (openFolder)
        {
            // Folder mode ignores file availability and needs only the directory. An empty path
            // makes Directory.Exists false, which gives the folder-missing message.
            path = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetDirectoryName(path) ?? string.Empty;
            if (!Directory.Exists(path))
            {
                return ($"The output folder for {subject} no longer exists.", path, null);
            }
        }
        else if (availability != ReviewFileAvailability.Available)
        {
            // Any availability other than Available blocks opening the file, and the message shows
            // the availability value's name.
            return ($"The {packName} cannot be opened: {availability}.", path, null);
        }

        // Only Win32Exception and InvalidOperationException become messages; any other exception
        // from the opener propagates to the caller.
        try
        {
            var executable = SystemOpener.Open(path);
            return (openFolder ? "Opened the output folder." : $"Opened the {packName}.", path, executable);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return ($"The system could not open {path}: {exception.Message}", path, null);
        }
    }
}
