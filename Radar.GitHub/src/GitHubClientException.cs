/*
 * An exception for failed GitHub calls that carries the HTTP status, a user-facing message (also
 * the base exception message), optional technical detail and an optional rate-limit reset time.
 */
using System.Net;

namespace Radar.GitHub;

public sealed class GitHubClientException : Exception
{
    public GitHubClientException(
        HttpStatusCode statusCode,
        string userMessage,
        string? technicalMessage = null,
        DateTimeOffset? rateLimitReset = null)
        : base(userMessage)
    {
        StatusCode = statusCode;
        UserMessage = userMessage;
        TechnicalMessage = technicalMessage;
        RateLimitReset = rateLimitReset;
    }

    public HttpStatusCode StatusCode { get; }

    public string UserMessage { get; }

    public string? TechnicalMessage { get; }

    public DateTimeOffset? RateLimitReset { get; }

    /// <summary>
    /// Only a 401 status counts as an authentication failure.
    /// </summary>
    public bool IsAuthenticationError => StatusCode == HttpStatusCode.Unauthorized;

    /// <summary>
    /// A 404 is grouped with 403, so a not-found status is reported as a permission error.
    /// </summary>
    public bool IsPermissionError =>
        StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
}
