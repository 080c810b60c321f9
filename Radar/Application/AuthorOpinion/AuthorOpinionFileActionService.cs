/*
 * Opens a saved author opinion's pack, or the folder that holds it, given the opinion's id. Both
 * public methods pass through one private method. It looks the entry up in the history store and
 * hands the entry's path and file availability to the shared review file-action helper, which
 * chooses what to launch and words the message. A missing entry or a missing executable becomes a
 * failure result. Otherwise the result carries the message, the executable and the path.
 */
using Radar.Application.Reviews;
using Radar.Domain.AuthorOpinion;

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
        // A null entry means the id is not among the opinions the lookup can load.
        var entry = await AuthorOpinionLookup.FindAsync(_historyStore, opinionId, cancellationToken);
        if (entry is null)
        {
            return AuthorOpinionFileActionResult.Failure("This author opinion is no longer in the history.");
        }

        var opened = ReviewFileActionService.OpenPack(entry.OutputFilePath, AuthorOpinionLookup.FileAvailability(entry), openFolder, "this author opinion", "Markdown opinion pack");
        // A null Executable means the helper found nothing it could open, so its message describes
        // the reason.
        return opened.Executable is null
            ? AuthorOpinionFileActionResult.Failure(opened.Message)
            : AuthorOpinionFileActionResult.Success(opened.Message, opened.Executable, opened.Path);
    }
}
