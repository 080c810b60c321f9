/*
 * Sends review prompts to Anthropic's Messages API and turns each reply into a
 * ReviewModelResponse. CompleteAsync builds the URI from settings, moves system-role messages into
 * the top-level system field, posts the JSON body under a per-request timeout, then reads the
 * joined text blocks, stop reason and token usage. The failures it handles (non-success status,
 * empty text, timeout, transport error, unparseable JSON) come back as failed responses through
 * the shared Failure helper instead of exceptions. TestConnectionAsync runs CompleteAsync on a
 * tiny fixed prompt and attaches GetCapabilities to the result.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Radar.Domain.GenAI;
using Radar.Domain.Http;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Native Anthropic client. Anthropic's API is not OpenAI-chat-compatible —
/// the <c>anthropic-version</c> header, <c>x-api-key</c> auth, top-level
/// <c>system</c> parameter, required <c>max_tokens</c> and typed content
/// blocks are all different — so it lives outside the shared
/// OpenAI-compatible chat client.
/// </summary>
public sealed class AnthropicReviewModelClient : IReviewModelClient
{
    /// <summary>
    /// Sent as the anthropic-version header on every request.
    /// </summary>
    private const string AnthropicVersion = "2023-06-01";
    /// <summary>
    /// Used only when settings have no base URL; BuildMessagesUri then appends /messages to it.
    /// </summary>
    private const string DefaultBaseUrl = "https://api.anthropic.com/v1";
    private readonly GenAiProviderSettings _settings;
    private readonly string? _apiKey;
    private readonly HttpClient _httpClient;

    public AnthropicReviewModelClient(ReviewModelClientOptions options)
    {
        _settings = options.Settings;
        // Blank or whitespace keys become null, so the x-api-key header is left off entirely
        // rather than sent empty.
        _apiKey = string.IsNullOrWhiteSpace(options.ApiKey) ? null : options.ApiKey;
        // When the options supply no client, the shared fallback client is used; this class never
        // disposes either one.
        _httpClient = options.HttpClient ?? ReviewModelHttp.SharedFallbackClient;
    }

    public async Task<ReviewModelResponse> CompleteAsync(ReviewModelRequest request, CancellationToken cancellationToken)
    {
        // Started before the request is built, so every Duration reported below covers
        // serialization, sending, reading and parsing.
        var stopwatch = Stopwatch.StartNew();
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, BuildMessagesUri());
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            httpRequest.Headers.Add("x-api-key", _apiKey);
        }

        httpRequest.Headers.Add("anthropic-version", AnthropicVersion);
        // Anthropic takes the system prompt as a top-level parameter rather than as a message, so
        // system-role entries are pulled out of the list here.
        var (system, conversation) = SplitMessages(request.Messages);
        // max_tokens is required by the API, so it falls back from the request to the settings to
        // the library default and is never unset; a blank system prompt goes out as null.
        httpRequest.Content = OpenAiCompatibleReviewModelClient.JsonContent(new
        {
            model = request.Model,
            max_tokens = request.MaxOutputTokens ?? _settings.MaxOutputTokens ?? GenAiDefaults.MaxOutputTokens,
            temperature = request.Temperature ?? _settings.Temperature,
            system = string.IsNullOrWhiteSpace(system) ? null : system,
            messages = conversation.Select(m => new { role = m.Role, content = m.Content }).ToArray()
        });
        httpRequest.Headers.UserAgent.ParseAdd(RadarUserAgent.Value);

        // Linking the timeout and the caller's token lets either abort both the send and the body
        // read; the first catch below tells the two apart.
        using var timeout = new CancellationTokenSource(ReviewModelHttp.RequestTimeout(_settings));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var httpResponse = await _httpClient.SendAsync(httpRequest, linked.Token);
            var body = await httpResponse.Content.ReadAsStringAsync(linked.Token);
            // The error body is read before mapping so Anthropic's own error message can be folded
            // into the mapped error.
            if (!httpResponse.IsSuccessStatusCode)
            {
                var mapped = ProviderHttpErrorMapper.Map(httpResponse.StatusCode, body);
                return OpenAiCompatibleReviewModelClient.Failure(
                    request.ProviderName,
                    request.Model,
                    stopwatch.Elapsed,
                    EnrichWithApiError(mapped, body));
            }

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var content = ReadTextContent(root);
            // The stop reason is read once and serves twice: it picks the error when no text came
            // back, and it becomes FinishReason on success.
            var finishReason = root.TryGetProperty("stop_reason", out var stopReason) ? stopReason.GetString() : null;
            // A reply with no text is a failure even on a success status; a max_tokens stop means
            // the budget ran out before any text, anything else is treated as malformed.
            if (string.IsNullOrWhiteSpace(content))
            {
                var error = string.Equals(finishReason, "max_tokens", StringComparison.OrdinalIgnoreCase)
                    ? ProviderHttpErrorMapper.OutputTokenLimit()
                    : ProviderHttpErrorMapper.MalformedResponse();
                return OpenAiCompatibleReviewModelClient.Failure(
                    request.ProviderName,
                    request.Model,
                    stopwatch.Elapsed,
                    error);
            }

            return new ReviewModelResponse(
                IsSuccess: true,
                Content: content,
                Usage: ReadUsage(root),
                Error: null,
                ProviderName: request.ProviderName,
                Model: request.Model,
                FinishReason: finishReason,
                Duration: stopwatch.Elapsed,
                Metadata: new Dictionary<string, string>
                {
                    ["providerType"] = GenAiProviderType.Anthropic.ToString()
                });
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout fired; if the caller's own token was cancelled, the
            // filter fails and the exception propagates to the caller.
            return OpenAiCompatibleReviewModelClient.Failure(
                request.ProviderName,
                request.Model,
                stopwatch.Elapsed,
                ProviderHttpErrorMapper.Timeout());
        }
        catch (HttpRequestException exception)
        {
            // Connection-level failures such as DNS errors or refused connections surface from
            // SendAsync as HttpRequestException.
            return OpenAiCompatibleReviewModelClient.Failure(
                request.ProviderName,
                request.Model,
                stopwatch.Elapsed,
                ProviderHttpErrorMapper.RequestFailed(exception, includeEndpointHint: false));
        }
        catch (JsonException)
        {
            // A success status whose body is not valid JSON lands here from JsonDocument.Parse.
            return OpenAiCompatibleReviewModelClient.Failure(
                request.ProviderName,
                request.Model,
                stopwatch.Elapsed,
                ProviderHttpErrorMapper.MalformedResponse());
        }
    }

    public async Task<ProviderConnectivityTestResult> TestConnectionAsync(CancellationToken cancellationToken)
    {
        // The token budget is kept small but bounded: null gives 128, a setting of 10 becomes 64,
        // and 4000 becomes 512.
        var maxTokens = Math.Clamp(_settings.MaxOutputTokens ?? 128, 64, 512);
        // Temperature 0 and an exact-reply instruction keep the probe short; the hard-coded model
        // name applies only when settings name no model.
        var request = new ReviewModelRequest(
            ProviderName: _settings.Name,
            Model: _settings.Model ?? "claude-sonnet-5",
            Messages:
            [
                new ReviewModelMessage("system", "Return only the final answer. Do not include reasoning."),
                new ReviewModelMessage("user", "Reply exactly: Diffsift provider test OK.")
            ],
            MaxOutputTokens: maxTokens,
            Temperature: 0);
        var response = await CompleteAsync(request, cancellationToken);
        // The reported model is the settings value or an empty string, not the fallback name the
        // request used; on failure the message comes from the mapped error.
        return new ProviderConnectivityTestResult(
            response.IsSuccess,
            _settings.Name,
            GenAiProviderType.Anthropic,
            _settings.Model ?? string.Empty,
            response.Duration,
            response.IsSuccess ? "Provider test succeeded." : response.Error?.Message ?? "Provider test failed.",
            response.Usage,
            GetCapabilities(),
            response.Error,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// JSON mode and structured output are reported as unsupported, so callers must ask for JSON in
    /// the prompt; IsLocal follows ProviderSafety's loopback test.
    /// </summary>
    public ReviewModelCapabilities GetCapabilities()
        => new(
            SupportsChat: true,
            SupportsStreaming: false,
            SupportsJsonMode: false,
            SupportsStructuredOutput: false,
            SupportsUsageReporting: true,
            IsLocal: ProviderSafety.IsLocalUrl(_settings.BaseUrl),
            ContextWindow: _settings.ContextWindow,
            Notes: ["Uses the Anthropic native /v1/messages API. JSON output is requested via prompting."]);

    /// <summary>
    /// Anthropic's typed error body is documented:
    /// <c>{"type":"error","error":{"type":"invalid_request_error","message":"..."}}</c>.
    /// Folding that message into the mapped error gives the user the real
    /// explanation instead of just an HTTP status.
    /// </summary>
    private static ReviewModelError EnrichWithApiError(ReviewModelError mapped, string? body)
    {
        // With no body there is nothing to fold in, so the mapped error is returned unchanged.
        if (string.IsNullOrWhiteSpace(body))
        {
            return mapped;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // Only an object-valued error property is considered; any other shape falls through to
            // the unchanged mapped error.
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object)
            {
                var errorType = error.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
                var message = error.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
                // The shared mapper may already carry the same text; add it once.
                if (!string.IsNullOrWhiteSpace(message) &&
                    !mapped.Message.Contains(message, StringComparison.Ordinal))
                {
                    // For example, mapped "Bad request." with message "max_tokens: too large"
                    // becomes "Bad request. Anthropic: max_tokens: too large"; the error type is
                    // replaced only when the body carries one.
                    return mapped with
                    {
                        Message = mapped.Message + " Anthropic: " + message,
                        ProviderErrorType = errorType ?? mapped.ProviderErrorType
                    };
                }
            }
        }
        catch (JsonException)
        {
        }

        // Non-JSON bodies, whose JsonException is swallowed above, and bodies without a new
        // message end here.
        return mapped;
    }

    /// <summary>
    /// Splits the list into the system text and the rest in original order; system messages "A" and
    /// "B" become "A\n\nB".
    /// </summary>
    private static (string? System, IReadOnlyList<ReviewModelMessage> Conversation) SplitMessages(
        IReadOnlyList<ReviewModelMessage> messages)
    {
        var systemParts = new List<string>();
        var conversation = new List<ReviewModelMessage>();
        foreach (var message in messages)
        {
            if (string.Equals(message.Role, "system", StringComparison.OrdinalIgnoreCase))
            {
                // Blank system messages are dropped, not kept as empty parts.
                if (!string.IsNullOrWhiteSpace(message.Content))
                {
                    systemParts.Add(message.Content);
                }

                continue;
            }

            // Roles of the remaining messages are passed on as they are, without validation.
            conversation.Add(message);
        }

        // Null rather than an empty string when no system text exists, so the request's system
        // field is null.
        return (systemParts.Count == 0 ? null : string.Join("\n\n", systemParts), conversation);
    }

    private static string? ReadTextContent(JsonElement root)
    {
        // A missing or non-array content property yields null, which the caller reports as a
        // malformed response.
        if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var builder = new StringBuilder();
        foreach (var block in content.EnumerateArray())
        {
            // Only object blocks of type text carrying a string text are kept; any other block
            // type is skipped, and texts join with no separator, so "Hel" and "lo" give "Hello".
            if (block.ValueKind == JsonValueKind.Object &&
                block.TryGetProperty("type", out var type) &&
                string.Equals(type.GetString(), "text", StringComparison.OrdinalIgnoreCase) &&
                block.TryGetProperty("text", out var text) &&
                text.ValueKind == JsonValueKind.String)
            {
                builder.Append(text.GetString());
            }
        }

        // An empty result becomes null, which makes the caller's emptiness check fail the call.
        return builder.Length == 0 ? null : builder.ToString();
    }

    private static ReviewModelUsage? ReadUsage(JsonElement root)
    {
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var input = ReadInt(usage, "input_tokens");
        var output = ReadInt(usage, "output_tokens");
        // The total is computed, not read: 100 input and 20 output give 120, 100 input alone gives
        // 100, and neither gives a null total.
        return new ReviewModelUsage(input, output, input is not null || output is not null ? (input ?? 0) + (output ?? 0) : null);
    }

    /// <summary>
    /// Missing, non-numeric or out-of-Int32-range values all read as null.
    /// </summary>
    private static int? ReadInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.Number &&
           value.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// A base ending in /messages is used as is; one ending in /v1/ is trimmed and gets /messages;
    /// any other base gets /v1/messages appended.
    /// </summary>
    private Uri BuildMessagesUri()
    {
        var baseUrl = (_settings.BaseUrl ?? DefaultBaseUrl).TrimEnd('/');
        if (baseUrl.EndsWith("/messages", StringComparison.OrdinalIgnoreCase))
        {
            return new Uri(baseUrl, UriKind.Absolute);
        }

        return new Uri(baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? baseUrl + "/messages"
            : baseUrl + "/v1/messages", UriKind.Absolute);
    }
}
