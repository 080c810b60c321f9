/*
 * Carries what one refresh returns: the items found, any warnings, an error that may be absent,
 * and a source value.
 */
namespace Radar.Domain.PullRequests;

public sealed record PullRequestRefreshResult(
    IReadOnlyList<PullRequestSummary> PullRequests,
    IReadOnlyList<PullRequestRefreshWarning> Warnings,
    PullRequestRefreshError? Error,
    PullRequestProviderSource Source);

/// <summary>
/// RepositoryName may be null, so a warning need not name a repository.
/// </summary>
public sealed record PullRequestRefreshWarning(
    string Code,
    string Message,
    string? RepositoryName);

/// <summary>
/// The record allows both the authentication and the permission flags to be true at once.
/// </summary>
public sealed record PullRequestRefreshError(
    string Code,
    string UserMessage,
    string? TechnicalMessage,
    bool IsAuthenticationError,
    bool IsPermissionError,
    bool CanRetry)
{
    public PullRequestRefreshError(string code, string userMessage, string? technicalMessage = null, bool isAuthentication = false, bool isTransient = false)
        : this(code, userMessage, technicalMessage, isAuthentication, false, isTransient)
    {
    }
}
