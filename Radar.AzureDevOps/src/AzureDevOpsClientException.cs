/*
 * Pairs an HTTP status with a user-facing message and optional technical detail. The two flags
 * sort the failure: 401 counts as an authentication error, and 403 or 404 count as a permission
 * error.
 */
using System.Net;

namespace Radar.AzureDevOps;

public sealed class AzureDevOpsClientException : Exception
{
    public AzureDevOpsClientException(HttpStatusCode statusCode, string userMessage, string? technicalMessage = null)
        : base(userMessage)
    {
        StatusCode = statusCode;
        UserMessage = userMessage;
        TechnicalMessage = technicalMessage;
    }

    public HttpStatusCode StatusCode { get; }

    public string UserMessage { get; }

    public string? TechnicalMessage { get; }

    public bool IsAuthenticationError => StatusCode == HttpStatusCode.Unauthorized;

    public bool IsPermissionError => StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
}
