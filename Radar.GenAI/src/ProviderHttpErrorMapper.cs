/*
 * Turns failed provider calls into ReviewModelError values: HTTP error statuses, timeouts,
 * transport failures, unreadable answers and an exhausted output budget. Map reads the status,
 * plus the provider's own message and error type from the body, and pairs them with a fixed code,
 * advice text and a retryable flag. All provider text passes through Truncate, so it never exceeds
 * the detail limit plus an ellipsis.
 */
using System.Globalization;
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
    /// <summary>
    /// Characters of provider text kept before an ellipsis is added; an 800-character message
    /// becomes 500 characters plus "…".
    /// </summary>
    private const int MaxDetailLength = 500;

    public static ReviewModelError Map(HttpStatusCode statusCode, string? body)
    {
        var status = (int)statusCode;
        var (detail, errorType) = ReadProviderError(body);
        var statusText = status.ToString(CultureInfo.InvariantCulture);

        // Only 408, 429 and 5xx are marked retryable. 400 and 422 share one arm, and codes with no
        // arm, such as 402 or 409, fall through to GENAI_HTTP_ERROR.
        var (code, message, retryable) = status switch
        {
            401 => ("GENAI_AUTHENTICATION_FAILED", "The provider rejected the credentials (HTTP 401). Check the API key saved for this provider.", false),
            403 => ("GENAI_PERMISSION_DENIED", "The provider refused the request (HTTP 403). Check that the API key may use this model or deployment.", false),
            404 => ("GENAI_NOT_FOUND", "The provider could not find the endpoint, model or deployment (HTTP 404). Check the base URL and the model or deployment name.", false),
            408 => ("GENAI_TIMEOUT", "The provider timed out (HTTP 408).", true),
            413 => ("GENAI_CONTEXT_TOO_LARGE", "The request is too large for the provider (HTTP 413). Reduce the review context or choose a model with a larger context window.", false),
            429 => ("GENAI_RATE_LIMITED", "The provider is rate limiting requests or the quota is used up (HTTP 429). Wait and try again.", true),
            400 or 422 => ("GENAI_BAD_REQUEST", $"The provider rejected the request (HTTP {statusText}).", false),
            >= 500 => ("GENAI_PROVIDER_UNAVAILABLE", $"The provider failed to handle the request (HTTP {statusText}). Try again later.", true),
            _ => ("GENAI_HTTP_ERROR", $"The provider returned HTTP {statusText}.", false)
        };

        // Null when the body was blank or an error object had no string message; the fixed message
        // then stands alone.
        if (detail is not null)
        {
            message += " Provider message: " + detail;
        }

        // Carries the numeric status as text, plus the provider's error type, which stays null for
        // string-style errors and non-JSON bodies.
        return new ReviewModelError(code, message, retryable, statusText, errorType);
    }

    public static ReviewModelError Timeout()
        => new("GENAI_TIMEOUT", "The provider did not answer before the request timeout. Raise the provider's timeout or try a smaller review.", true);

    /// <param name="exception">The transport failure.</param>
    /// <param name="includeEndpointHint">Add a hint to check that a local provider is running at its base URL.</param>
    public static ReviewModelError RequestFailed(HttpRequestException exception, bool includeEndpointHint)
    {
        var message = "Could not reach the provider: " + Truncate(exception.Message);
        if (includeEndpointHint)
        {
            message += " Check that the local provider is running and that the base URL and port are right.";
        }

        // A transport failure has no status: the HttpRequestError name fills the error-type slot,
        // and the failure is retryable.
        return new ReviewModelError("GENAI_REQUEST_FAILED", message, true, null, exception.HttpRequestError.ToString());
    }

    public static ReviewModelError MalformedResponse()
        => new("GENAI_MALFORMED_RESPONSE", "The provider's response could not be read: it was not the expected JSON or held no answer text.", true);

    public static ReviewModelError OutputTokenLimit()
        => new("GENAI_OUTPUT_TOKEN_LIMIT", "The model reached the output token limit before giving an answer. Raise max output tokens, or turn reasoning off for this model.", false);

    /// <summary>
    /// Reads the provider's own error text from <c>{"error":{"message","type"}}</c> (OpenAI, Azure,
    /// Anthropic, LM Studio) or <c>{"error":"…"}</c> (Ollama); anything else is returned as trimmed text.
    /// </summary>
    private static (string? Detail, string? ErrorType) ReadProviderError(string? body)
    {
        // A blank body yields no detail, so Map adds no provider message.
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // Example: {"error":{"message":"bad key","type":"x"}} gives ("bad key", "x"), and
            // {"error":"model not found"} gives ("model not found", null).
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String)
                {
                    return (Truncate(error.GetString()), null);
                }

                if (error.ValueKind == JsonValueKind.Object)
                {
                    // Returns even when the message is missing, so the raw body is not used as a
                    // fallback for an error object.
                    return (Truncate(StringProperty(error, "message")), StringProperty(error, "type"));
                }
            }
        }
        catch (JsonException)
        {
        }

        // Reached for non-JSON text, for JSON that is not an object, or when the error property is
        // absent or neither a string nor an object; the whole body, trimmed and cut to the limit,
        // becomes the detail.
        return (Truncate(body), null);
    }

    private static string? StringProperty(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static string? Truncate(string? text)
    {
        // Blank text maps to null, so callers never append an empty provider message.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        return trimmed.Length <= MaxDetailLength ? trimmed : trimmed[..MaxDetailLength] + "…";
    }
}
