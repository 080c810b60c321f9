/*
 * Checks GitHub source settings, turns them into the immutable GitHubConnectionSettings record and
 * maps failures to PullRequestRefreshError values with stable codes. ValidateSettings reports the
 * first problem as an error value, while NormalizeApiBaseUrl, called by ToConnection, throws on
 * the same bad base URL. ToConnection keeps only enabled repositories and passes branch filters
 * through NormalizeList, so " main", "MAIN" and "dev" become "dev", "main". MapException codes a
 * GitHubClientException as GITHUB- plus its numeric status, so 404 gives GITHUB-404, and marks
 * 429, 503, network and timeout failures transient; other exceptions yield null.
 */
using System.Net;
using System.Text.Json;
using Radar.Domain.PullRequests;
using Radar.Domain.Settings;

namespace Radar.GitHub;

/// <summary>
/// Converts Diffsift source-provider settings into stable GitHub API request settings and provider errors.
/// </summary>
public static class GitHubNormalization
{
    /// <summary>
    /// Normalises a GitHub API base URL by applying the GitHub.com default when absent.
    /// </summary>
    /// <param name="baseUrl">Optional configured API base URL.</param>
    /// <returns>The normalised API base URL without a trailing slash.</returns>
    public static string NormalizeApiBaseUrl(string? baseUrl)
    {
        // A null, empty or whitespace value falls back to the public GitHub API; any other value
        // is trimmed first, so surrounding spaces never make an otherwise valid URL fail.
        string candidate = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.github.com" : baseUrl.Trim();
        // Applies the same rule as the VAL-1009 check in ValidateSettings: relative URLs and
        // non-HTTPS schemes are rejected unless the URL is plain HTTP to a loopback host. Unlike
        // ValidateSettings this throws, since it returns a string rather than an error value.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttps && !IsLocalDevelopmentUri(uri)))
        {
            throw new InvalidOperationException("GitHub API base URL must be an absolute HTTPS URL unless it points to localhost.");
        }

        // Uri renders a bare host with a trailing slash, so the default comes back as its host
        // plus "/" and is trimmed here; the returned base never ends in a slash, whether or not
        // the configured value did.
        return uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Normalises a list of filter values by trimming whitespace and collapsing case-insensitive duplicates.
    /// </summary>
    /// <param name="values">Input values.</param>
    /// <returns>A stable list of normalised values.</returns>
    public static IReadOnlyList<string> NormalizeList(IEnumerable<string>? values) =>
        values?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];

    /// <summary>
    /// Validates GitHub source settings before the provider is instantiated.
    /// </summary>
    /// <param name="settings">Source-provider settings from RadarSettings.</param>
    /// <param name="token">Credential-manager token for the source connection.</param>
    /// <returns>A user-facing provider error, or <see langword="null"/> when settings are valid.</returns>
    public static PullRequestRefreshError? ValidateSettings(SourceControlProviderSettings settings, string? token)
    {
        // Checks run in a fixed order and return at the first failure, so a disabled provider
        // reports GITHUB-DISABLED even when every other field is also missing.
        if (!settings.IsEnabled)
        {
            return Error("GITHUB-DISABLED", "GitHub source provider is disabled.");
        }

        if (string.IsNullOrWhiteSpace(settings.Name))
        {
            return Error("VAL-1001", "Source provider name is required.");
        }

        if (string.IsNullOrWhiteSpace(settings.OrganizationOrOwner))
        {
            return Error("VAL-1007", "GitHub provider requires an owner or organisation.");
        }

        if (!string.IsNullOrWhiteSpace(settings.BaseUrl)
            && (!Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out Uri? baseUrl)
                || (baseUrl.Scheme != Uri.UriSchemeHttps && !IsLocalDevelopmentUri(baseUrl))))
        {
            return Error("VAL-1009", "GitHub API base URL must be an absolute HTTPS URL unless it points to localhost.");
        }

        // Repositories that are disabled or have a blank name do not count, so a list holding only
        // such entries fails with VAL-1008.
        if (!settings.Repositories.Any(repository => repository.IsEnabled && !string.IsNullOrWhiteSpace(repository.Name)))
        {
            return Error("VAL-1008", "GitHub provider requires at least one enabled repository.");
        }

        // The token is checked after the repository settings, and its absence is the only
        // validation error flagged as an authentication problem.
        if (string.IsNullOrWhiteSpace(token))
        {
            return Error("VAL-1010", "GitHub requires a token. Add one in Settings → Connections and try again.", isAuthentication: true);
        }

        // Both bounds are inclusive: 1 and 100 pass, while 0 or 101 fail.
        if (settings.PageSize is < 1 or > 100)
        {
            return Error("VAL-1018", "GitHub page size must be between 1 and 100.");
        }

        // Inclusive seconds range: 5 and 300 pass, 4 or 301 return VAL-1019.
        if (settings.RequestTimeoutSeconds is < 5 or > 300)
        {
            return Error("VAL-1019", "GitHub request timeout must be between 5 and 300 seconds.");
        }

        // Null means every check passed and the settings are ready for ToConnection.
        return null;
    }

    /// <summary>
    /// Converts source-provider settings into an immutable client configuration.
    /// </summary>
    /// <param name="settings">Source-provider settings.</param>
    /// <param name="token">Credential-manager token.</param>
    /// <returns>GitHub connection settings.</returns>
    public static GitHubConnectionSettings ToConnection(SourceControlProviderSettings settings, string token) => new(
        settings.Name,
        NormalizeApiBaseUrl(settings.BaseUrl),
        settings.OrganizationOrOwner,
        token,
        settings.Repositories.Where(repository => repository.IsEnabled).ToList(),
        NormalizeList(settings.DefaultTargetBranches),
        settings.ReviewerMode,
        settings.ReviewerDisplayNameOrEmail,
        settings.TeamOrGroupName,
        settings.PageSize,
        settings.RequestTimeoutSeconds);

    /// <summary>
    /// Produces the stable source repository display identity.
    /// </summary>
    public static string RepositoryFullName(string owner, string name) => owner + "/" + name;

    /// <summary>
    /// Shortens a commit SHA for diagnostics.
    /// </summary>
    public static string ShortSha(string? sha) =>
        string.IsNullOrWhiteSpace(sha) ? string.Empty : sha.Length <= 8 ? sha : sha[..8];

    /// <summary>
    /// Maps an exception to a stable diagnostic error.
    /// </summary>
    /// <param name="ex">Exception raised while calling GitHub.</param>
    /// <returns>A stable error, or <see langword="null"/> for non-GitHub exceptions.</returns>
    public static PullRequestRefreshError? MapException(Exception ex) => ex switch
    {
        GitHubClientException clientException => new PullRequestRefreshError(
            $"GITHUB-{(int)clientException.StatusCode}",
            clientException.UserMessage,
            clientException.TechnicalMessage,
            clientException.IsAuthenticationError,
            clientException.IsPermissionError,
            clientException.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable),
        HttpRequestException => new PullRequestRefreshError(
            "GITHUB-NETWORK",
            "Diffsift could not reach GitHub. Check your connection and try again.",
            ex.Message,
            isTransient: true),
        TimeoutException or TaskCanceledException => new PullRequestRefreshError(
            "GITHUB-TIMEOUT",
            "GitHub request timed out. Try again or increase the timeout in Settings → Connections.",
            ex.Message,
            isTransient: true),
        JsonException => new PullRequestRefreshError(
            "GITHUB-JSON",
            "Diffsift could not understand the GitHub response. Check logs for details.",
            ex.Message),
        _ => null
    };

    /// <summary>
    /// Produces a user-safe message for a GitHub HTTP status.
    /// </summary>
    public static string FriendlyMessage(HttpStatusCode statusCode, DateTimeOffset? rateLimitReset = null) => statusCode switch
    {
        HttpStatusCode.Unauthorized => "GitHub rejected the token. Check the saved token and permissions.",
        HttpStatusCode.Forbidden => rateLimitReset is { } reset
            ? $"GitHub rate-limited the request. Try again after {reset.LocalDateTime:g} or reduce the number of repositories queried."
            : "Diffsift could not access this GitHub repository. Check the owner, repository name, and token permissions.",
        HttpStatusCode.NotFound => "The configured GitHub repository was not found or is not visible to this token.",
        HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => "GitHub rate-limited the request. Try again later or reduce the number of repositories queried.",
        _ => "GitHub request failed."
    };

    /// <summary>
    /// Validation errors carry only a code and a user message; isAuthentication stays false unless
    /// a caller sets it, as the missing-token check does.
    /// </summary>
    private static PullRequestRefreshError Error(string code, string userMessage, bool isAuthentication = false) =>
        new(code, userMessage, isAuthentication: isAuthentication);

    private static bool IsLocalDevelopmentUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttp
        && (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "[::1]", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Immutable GitHub provider configuration shared by focused GitHub services.
/// </summary>
/// <param name="ProviderName">Configured source-provider name.</param>
/// <param name="ApiBaseUrl">GitHub API base URL.</param>
/// <param name="Owner">User or organisation login.</param>
/// <param name="Token">Credential-manager token.</param>
/// <param name="Repositories">Enabled repositories to query.</param>
/// <param name="DefaultTargetBranches">Optional target branch filters.</param>
/// <param name="ReviewerMode">Reviewer filtering mode.</param>
/// <param name="ReviewerDisplayNameOrEmail">Reviewer value when person filtering is enabled.</param>
/// <param name="TeamOrGroupName">Team value when team filtering is enabled.</param>
/// <param name="PageSize">GitHub list page size.</param>
/// <param name="RequestTimeoutSeconds">GitHub request timeout.</param>
public sealed record GitHubConnectionSettings(
    string ProviderName,
    string ApiBaseUrl,
    string Owner,
    string Token,
    IReadOnlyList<SourceRepositorySettings> Repositories,
    IReadOnlyList<string> DefaultTargetBranches,
    ReviewerMode ReviewerMode,
    string? ReviewerDisplayNameOrEmail,
    string? TeamOrGroupName,
    int PageSize,
    int RequestTimeoutSeconds);
