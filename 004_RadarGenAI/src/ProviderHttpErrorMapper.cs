using System.Net;
using System.Text.Json;
using Radar.Domain.GenAI;

namespace Radar.GenAI;

/// <summary>
/// Turns failed provider calls into <see cref="ReviewModelError"/> values with a stable code,
/// a message a user can act on, and whether trying again may help. The provider's own error
/// text is kept in the message: callers look for phrases in it (for example
/// "max_completion_tokens") to decide on a retry.
/// </summary>
public static class ProviderHttpErrorMapper
{
    public const string AuthenticationFailedCode = "GENAI_AUTHENTICATION_FAILED";
    public const string PermissionDeniedCode = "GENAI_PERMISSION_DENIED";
    public const string NotFoundCode = "GENAI_NOT_FOUND";
    public const string BadRequestCode = "GENAI_BAD_REQUEST";
    public const string ContextTooLargeCode = "GENAI_CONTEXT_TOO_LARGE";
    public const string RateLimitedCode = "GENAI_RATE_LIMITED";
    public const string ProviderUnavailableCode = "GENAI_PROVIDER_UNAVAILABLE";
    public const string HttpErrorCode = "GENAI_HTTP_ERROR";
    public const string TimeoutCode = "GENAI_TIMEOUT";
    public const string RequestFailedCode = "GENAI_REQUEST_FAILED";
    public const string MalformedResponseCode = "GENAI_MALFORMED_RESPONSE";
    public const string OutputTokenLimitCode = "GENAI_OUTPUT_TOKEN_LIMIT";

    private const int MaxDetailLength = 500;

    public static ReviewModelError Map(HttpStatusCode statusCode, string? body)
    {
        var status = (int)statusCode;
        var (detail, errorType) = ReadProviderError(body);
        var statusText = status.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var (code, message, retryable) = status switch
        {
            401 => (AuthenticationFailedCode, "The provider rejected the credentials (HTTP 401). Check the API key saved for this provider.", false),
            403 => (PermissionDeniedCode, "The provider refused the request (HTTP 403). Check that the API key may use this model or deployment.", false),
            404 => (NotFoundCode, "The provider could not find the endpoint, model or deployment (HTTP 404). Check the base URL and the model or deployment name.", false),
            408 => (TimeoutCode, "The provider timed out (HTTP 408).", true),
            413 => (ContextTooLargeCode, "The request is too large for the provider (HTTP 413). Reduce the review context or choose a model with a larger context window.", false),
            429 => (RateLimitedCode, "The provider is rate limiting requests or the quota is used up (HTTP 429). Wait and try again.", true),
            400 or 422 when LooksLikeContextOverflow(detail) => (ContextTooLargeCode, $"The prompt does not fit the model's context window (HTTP {statusText}). Reduce the review context or choose a model with a larger context window.", false),
            400 or 422 => (BadRequestCode, $"The provider rejected the request (HTTP {statusText}).", false),
            >= 500 => (ProviderUnavailableCode, $"The provider failed to handle the request (HTTP {statusText}). Try again later.", true),
            _ => (HttpErrorCode, $"The provider returned HTTP {statusText}.", false)
        };

        if (!string.IsNullOrWhiteSpace(detail))
        {
            message += " Provider message: " + detail;
        }

        return new ReviewModelError(code, message, retryable, statusText, errorType);
    }

    public static ReviewModelError Timeout()
        => new(TimeoutCode, "The provider did not answer before the request timeout. Raise the provider's timeout or try a smaller review.", true);

    /// <param name="exception">The transport failure.</param>
    /// <param name="includeEndpointHint">Add a hint to check that a local provider is running at its base URL.</param>
    public static ReviewModelError RequestFailed(HttpRequestException exception, bool includeEndpointHint)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var message = "Could not reach the provider: " + Truncate(exception.Message);
        if (includeEndpointHint)
        {
            message += " Check that the local provider is running and that the base URL and port are right.";
        }

        var statusCode = exception.StatusCode is { } status
            ? ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;
        return new ReviewModelError(RequestFailedCode, message, true, statusCode, exception.HttpRequestError.ToString());
    }

    public static ReviewModelError MalformedResponse()
        => new(MalformedResponseCode, "The provider's response could not be read: it was not the expected JSON or held no answer text.", true);

    public static ReviewModelError OutputTokenLimit()
        => new(OutputTokenLimitCode, "The model reached the output token limit before giving an answer. Raise max output tokens, or turn reasoning off for this model.", false);

    /// <summary>
    /// Reads the provider's own error text from the shapes providers use:
    /// <c>{"error":{"message","type"|"code"}}</c> (OpenAI, Azure, Anthropic, LM Studio),
    /// <c>{"error":"…"}</c> (Ollama), <c>{"message":"…"}</c> and <c>{"detail":"…"}</c>.
    /// Anything else is returned as trimmed text.
    /// </summary>
    private static (string? Detail, string? ErrorType) ReadProviderError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("error", out var error))
                {
                    if (error.ValueKind == JsonValueKind.String)
                    {
                        return (Truncate(error.GetString()), null);
                    }

                    if (error.ValueKind == JsonValueKind.Object)
                    {
                        var message = StringProperty(error, "message");
                        var type = StringProperty(error, "type") ?? StringProperty(error, "code");
                        return (Truncate(message), type);
                    }
                }

                var fallback = StringProperty(root, "message") ?? StringProperty(root, "detail");
                if (fallback is not null)
                {
                    return (Truncate(fallback), StringProperty(root, "type") ?? StringProperty(root, "code"));
                }
            }
        }
        catch (JsonException)
        {
        }

        return (Truncate(body), null);
    }

    private static string? StringProperty(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool LooksLikeContextOverflow(string? detail)
        => detail is not null
           && (detail.Contains("context length", StringComparison.OrdinalIgnoreCase)
               || detail.Contains("context_length", StringComparison.OrdinalIgnoreCase)
               || detail.Contains("context window", StringComparison.OrdinalIgnoreCase)
               || detail.Contains("too many tokens", StringComparison.OrdinalIgnoreCase)
               || detail.Contains("prompt is too long", StringComparison.OrdinalIgnoreCase));

    private static string? Truncate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        return trimmed.Length <= MaxDetailLength ? trimmed : trimmed[..MaxDetailLength] + "…";
    }
}
