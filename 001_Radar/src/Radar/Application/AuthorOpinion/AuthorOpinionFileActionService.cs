using Radar.Application.Browser;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Reviews;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Opens a saved author opinion's Markdown pack, or the folder holding it, with the operating system's opener.
/// </summary>
public sealed class AuthorOpinionFileActionService : IAuthorOpinionFileActionService
{
    private readonly IAuthorOpinionHistoryStore _historyStore;

    public AuthorOpinionFileActionService(IAuthorOpinionHistoryStore historyStore)
    {
        _historyStore = historyStore;
    }

    public Task<AuthorOpinionFileActionResult> OpenFileAsync(string opinionId, CancellationToken cancellationToken)
        => OpenAsync(opinionId, openFolder: false, cancellationToken);

    public Task<AuthorOpinionFileActionResult> OpenFolderAsync(string opinionId, CancellationToken cancellationToken)
        => OpenAsync(opinionId, openFolder: true, cancellationToken);

    private async Task<AuthorOpinionFileActionResult> OpenAsync(string opinionId, bool openFolder, CancellationToken cancellationToken)
    {
        var entry = await AuthorOpinionLookup.FindAsync(_historyStore, opinionId, cancellationToken);
        if (entry is null)
        {
            return AuthorOpinionFileActionResult.Failure("This author opinion is no longer in the history.");
        }

        var path = entry.OutputFilePath ?? string.Empty;
        var availability = AuthorOpinionLookup.FileAvailability(entry);
        if (openFolder)
        {
            path = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetDirectoryName(path) ?? string.Empty;
            if (!Directory.Exists(path))
            {
                return AuthorOpinionFileActionResult.Failure("The output folder for this author opinion no longer exists.");
            }
        }
        else if (availability != ReviewFileAvailability.Available)
        {
            return AuthorOpinionFileActionResult.Failure($"The Markdown opinion pack cannot be opened: {availability}.");
        }

        try
        {
            var executable = SystemOpener.Open(path);
            return AuthorOpinionFileActionResult.Success(openFolder ? "Opened the output folder." : "Opened the Markdown opinion pack.", executable, path);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return AuthorOpinionFileActionResult.Failure($"The system could not open {path}: {exception.Message}");
        }
    }
}
