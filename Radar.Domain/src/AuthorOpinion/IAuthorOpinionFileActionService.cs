/*
 * Reports the outcome of opening an opinion's file or folder by id. Success records the executable
 * and arguments that were started, Failure carries only a message and leaves both null, and the
 * page reads only Succeeded and Message.
 */
namespace Radar.Domain.AuthorOpinion;

public sealed record AuthorOpinionFileActionResult(
    bool Succeeded,
    string Message,
    string? StartedExecutable = null,
    string? StartedArguments = null)
{
    public static AuthorOpinionFileActionResult Success(
        string message,
        string startedExecutable,
        string startedArguments) => new(
        true,
        message,
        startedExecutable,
        startedArguments);

    public static AuthorOpinionFileActionResult Failure(string message) => new(false, message);
}

public interface IAuthorOpinionFileActionService
{
    Task<AuthorOpinionFileActionResult> OpenFileAsync(
        string opinionId,
        CancellationToken cancellationToken);

    Task<AuthorOpinionFileActionResult> OpenFolderAsync(
        string opinionId,
        CancellationToken cancellationToken);
}
