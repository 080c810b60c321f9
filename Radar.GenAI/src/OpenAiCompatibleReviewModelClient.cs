/*
 * Talks to OpenAI-style chat completions endpoints and is the base class for the LM Studio client.
 * CompleteAsync decides from the provider type and base URL whether to suppress model thinking,
 * then builds a request whose optional fields vanish when null. It sends the request through
 * SendRequestAsync, which applies the timeout and turns HTTP, timeout, transport and JSON errors
 * into failure responses. Successful bodies go to ParseChatCompletionBody, which walks the JSON
 * with the ReadString and ReadInt path helpers. An OpenRouter rejection of disabled reasoning
 * triggers one retry without that field, and TestConnectionAsync runs a fixed short prompt through
 * the same path.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Radar.Domain.GenAI;
using Radar.Domain.Http;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Generic OpenAI-compatible chat/completions client.
/// Uses an injected <see cref="HttpClient"/> and does not read environment variables.
/// </summary>
public class OpenAiCompatibleReviewModelClient : IReviewModelClient
{
    /// <summary>
    /// Prepended to the last user message for models that take an in-prompt switch to turn thinking
    /// off; also used to detect a prompt that already carries it.
    /// </summary>
    private const string DisableThinkingDirective = "/no_think";

    /// <summary>
    /// Set once in the constructor and read by every request, so all calls on one instance share
    /// the same provider type, key and client.
    /// </summary>
    protected readonly GenAiProviderSettings Settings;
    protected readonly string? ApiKey;
    protected readonly HttpClient HttpClient;
    protected readonly GenAiProviderType ProviderType;

    /// <summary>
    /// The public constructor takes the provider type from the settings; the protected overload
    /// lets a subclass pin it, as the LM Studio client does.
    /// </summary>
    public OpenAiCompatibleReviewModelClient(ReviewModelClientOptions options)
        : this(options, options.Settings.Type)
    { }

    protected OpenAiCompatibleReviewModelClient(
        ReviewModelClientOptions options,
        GenAiProviderType providerType)
    {
        Settings = options.Settings;
        // Blank or whitespace keys become null, so no Authorization header is sent for them.
        ApiKey = string.IsNullOrWhiteSpace(options.ApiKey) ? null : options.ApiKey;
        ProviderType = providerType;
        HttpClient = options.HttpClient ?? ReviewModelHttp.SharedFallbackClient;
    }

    public virtual async Task<ReviewModelResponse> CompleteAsync(
        ReviewModelRequest request,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.StartNew();
        // These flags choose which thinking-off fields to send. IsOllamaEndpoint and
        // IsOpenRouterEndpoint are true only for the OpenAiCompatible type. So an LM Studio client
        // with thinking off gets both the generic fields and reasoning_effort none, an OpenRouter
        // URL gets only reasoning.enabled false, and a port-11434 URL gets only reasoning_effort
        // none.
        var disableThinking = ShouldDisableThinking(request);
        var sendOpenRouterReasoningOff = disableThinking && IsOpenRouterEndpoint;
        var sendGenericThinkingFields = disableThinking && !IsOllamaEndpoint && !IsOpenRouterEndpoint;
        var sendReasoningEffortNone = disableThinking
            && (IsOllamaEndpoint || ProviderType == GenAiProviderType.LmStudio);

        // OpenAI's reasoning models (o-series, GPT-5) reject max_tokens and a custom
        // temperature. Azure has its own client; this covers the OpenAI type itself.
        var reasoningModel = ProviderType is GenAiProviderType.OpenAi or GenAiProviderType.AzureOpenAi
            && OpenAiReasoningModels.IsReasoningModel(request.Model);
        // The request value wins over settings. It goes to max_completion_tokens for reasoning
        // models and to max_tokens otherwise; the unused field stays null and is omitted.
        var maxOutputTokens = request.MaxOutputTokens ?? Settings.MaxOutputTokens;

        // The first request is disposed before any retry; an HttpRequestMessage cannot be sent
        // twice, so the retry builds a new one.
        using (var httpRequest = CreateRequest(sendOpenRouterReasoningOff))
        {
            var firstAttempt = await SendChatRequestAsync(
                request.ProviderName,
                request.Model,
                httpRequest,
                started,
                cancellationToken);

            // Some OpenRouter endpoints reject reasoning.enabled=false because
            // reasoning is mandatory for them.
            // Retry without the field and let the endpoint decide.
            if (!sendOpenRouterReasoningOff || !IsMandatoryReasoningRejection(firstAttempt))
                return firstAttempt;
        }

        using var retry = CreateRequest(openRouterReasoningOff: false);
        // The retry reuses the same stopwatch, so Duration covers both attempts, while
        // SendRequestAsync gives it a fresh timeout.
        return await SendChatRequestAsync(
            request.ProviderName,
            request.Model,
            retry,
            started,
            cancellationToken);

        // Compares the error message case-insensitively; a success or a null error never counts as
        // a rejection.
        static bool IsMandatoryReasoningRejection(ReviewModelResponse response)
            => response.IsSuccess == false
                && response.Error?.Message?.Contains(
                    "reasoning is mandatory",
                    StringComparison.OrdinalIgnoreCase) == true;

        // Builds a new message from the values captured above on each call, so the two attempts
        // differ only in the OpenRouter reasoning field.
        HttpRequestMessage CreateRequest(bool openRouterReasoningOff)
        {
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, BuildChatCompletionsUri());

            if (!string.IsNullOrWhiteSpace(ApiKey))
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);

            // JsonOptions drops null members, so temperature disappears for reasoning models and
            // each thinking field appears only when its flag is set. reasoning is an object, the
            // string off, or absent.
            httpRequest.Content = JsonContent(new
            {
                model = request.Model,
                messages = PrepareMessages(request, disableThinking).Select(message => new
                {
                    role = message.Role,
                    content = message.Content
                }).ToArray(),
                temperature = reasoningModel
                    ? (decimal?)null
                    : request.Temperature ?? Settings.Temperature,
                max_tokens = reasoningModel ? null : maxOutputTokens,
                max_completion_tokens = reasoningModel ? maxOutputTokens : null,
                stream = false,
                reasoning = openRouterReasoningOff
                    ? new { enabled = false }
                    : sendGenericThinkingFields ? (object)"off" : null,
                enable_thinking = sendGenericThinkingFields ? false : (bool?)null,
                thinking_token_max =
                    sendGenericThinkingFields ? (int?)0 : null,
                reasoning_effort = sendReasoningEffortNone ? "none" : null,
                response_format = BuildResponseFormat()
            });

            return httpRequest;
        }

        // Returns null, which omits response_format, only when PreferJson is false; any other
        // value still asks for JSON output.
        object? BuildResponseFormat()
        {
            if (request.PreferJson == false)
                return null;

            if (ProviderType == GenAiProviderType.LmStudio)
            {
                // LM Studio never gets json_object: without a schema no response_format is sent.
                // This matches SupportsJsonMode being false for it in GetCapabilities.
                if (string.IsNullOrWhiteSpace(request.JsonSchema))
                    return null;

                // The schema string is parsed into a JsonElement, so it is embedded as a JSON
                // object rather than as a quoted string.
                return new
                {
                    type = "json_schema",
                    json_schema = new
                    {
                        name = request.JsonSchemaName ?? "radar_response",
                        schema = JsonSerializer.Deserialize<JsonElement>(request.JsonSchema)
                    }
                };
            }

            return new { type = "json_object" };
        }
    }

    /// <summary>
    /// Override in provider-specific clients to adjust how messages are sent.
    /// </summary>
    protected virtual IReadOnlyList<ReviewModelMessage> PrepareMessages(
        ReviewModelRequest request,
        bool disableThinking)
    {
        // Rewrites only when thinking is off and the heuristics say the model honours the
        // directive; otherwise the caller's list is returned unchanged.
        if (!disableThinking || !ThinkingModeHeuristics.SupportsNoThinkDirective(request.Model))
            return request.Messages;

        var lastUser = -1;
        // Scans backwards for the last message whose role is user, compared case-insensitively.
        for (var i = request.Messages.Count - 1; i >= 0; i--)
        {
            if (!string.Equals(request.Messages[i].Role, "user", StringComparison.OrdinalIgnoreCase))
                continue;

            lastUser = i;
            break;
        }

        if (lastUser < 0)
            return request.Messages;

        // Works on a copy, so the caller's request is never mutated; the record with-expression
        // replaces only the chosen message.
        var copy = request.Messages.ToArray();
        var user = copy[lastUser];
        // If the directive already appears anywhere in that message, nothing changes, so preparing
        // the same request twice does not stack prefixes.
        if (user.Content.Contains(DisableThinkingDirective, StringComparison.OrdinalIgnoreCase))
            return request.Messages;

        // Example: content "  Review this diff" becomes the directive, a blank line, then "Review
        // this diff"; leading whitespace is trimmed first.
        copy[lastUser] = user with
        {
            Content = DisableThinkingDirective + "\n\n" + user.Content.TrimStart()
        };

        return copy;
    }

    private bool ShouldDisableThinking(ReviewModelRequest request)
    {
        // Only the LM Studio and OpenAiCompatible types can disable thinking; every other type
        // returns false. LM Studio and port-11434 endpoints defer to the model heuristics. On
        // OpenRouter thinking is off unless settings configure it explicitly, and then follows
        // that setting. Other generic endpoints turn it off only when settings explicitly say to
        // disable it.
        return ProviderType switch
        {
            GenAiProviderType.LmStudio => ThinkingModeHeuristics.ShouldDisableThinking(
                Settings,
                request.Model),
            GenAiProviderType.OpenAiCompatible => IsOllamaEndpoint
                ? ThinkingModeHeuristics.ShouldDisableThinking(Settings, request.Model)
                : IsOpenRouterEndpoint
                    ? !ThinkingModeHeuristics.IsExplicitlyConfigured(
                          Settings,
                          out var disableReasoning) || disableReasoning
                    : ThinkingModeHeuristics.IsExplicitlyConfigured(
                          Settings,
                          out var disableThinking)
                      && disableThinking,
            _ => false
        };
    }

    private bool IsOpenRouterEndpoint
    {
        get
        {
            // Requires the OpenAiCompatible type and an absolute base URL; matches openrouter.ai
            // or any subdomain of it, ignoring case.
            if (ProviderType != GenAiProviderType.OpenAiCompatible
                || !Uri.TryCreate(Settings.BaseUrl?.Trim(), UriKind.Absolute, out var uri))
                return false;

            return uri.Host.Equals("openrouter.ai", StringComparison.OrdinalIgnoreCase)
                   || uri.Host.EndsWith(".openrouter.ai", StringComparison.OrdinalIgnoreCase);
        }
    }

    private bool IsOllamaEndpoint
    {
        get
        {
            if (ProviderType != GenAiProviderType.OpenAiCompatible
                || !Uri.TryCreate(Settings.BaseUrl?.Trim(), UriKind.Absolute, out var uri))
                return false;

            // Detection is by port alone; the host and path do not matter.
            return uri.Port == 11434;
        }
    }

    public virtual async Task<ProviderConnectivityTestResult> TestConnectionAsync(
        CancellationToken cancellationToken)
    {
        // The same fixed probe as the Ollama client, with the output limit clamped to 64 to 512
        // and the outcome shaped by ToTestResult.
        var response = await CompleteAsync(new ReviewModelRequest(
            ProviderName: Settings.Name,
            Model: Settings.Model ?? "model",
            Messages:
            [
                new ReviewModelMessage(
                    "system",
                    "Return only the final answer. Do not include reasoning."),
                new ReviewModelMessage(
                    "user",
                    "Reply exactly: Diffsift provider test OK.")
            ],
            MaxOutputTokens: Math.Clamp(Settings.MaxOutputTokens ?? 128, 64, 512),
            Temperature: 0,
            false,
            null,
            null,
            new Dictionary<string, string>()),
            cancellationToken);

        return ToTestResult(response);
    }

    /// <summary>
    /// JSON mode and structured output are mutually exclusive, mirroring BuildResponseFormat: LM
    /// Studio gets only schema-based output, and every other type gets json_object.
    /// </summary>
    public virtual ReviewModelCapabilities GetCapabilities() => new(
        SupportsChat: true,
        SupportsStreaming: false,
        SupportsJsonMode: ProviderType != GenAiProviderType.LmStudio,
        SupportsStructuredOutput: ProviderType == GenAiProviderType.LmStudio,
        SupportsUsageReporting: true,
        IsLocal: ProviderSafety.IsLocalUrl(Settings.BaseUrl),
        ContextWindow: Settings.ContextWindow,
        Notes: new[]
        {
            "Uses OpenAI-compatible /v1/chat/completions mapping."
        });

    /// <summary>
    /// Binds the chat-completions body parser to the shared send pipeline; subclasses can call
    /// SendRequestAsync directly with their own parser.
    /// </summary>
    protected Task<ReviewModelResponse> SendChatRequestAsync(
        string providerName,
        string model,
        HttpRequestMessage httpRequest,
        Stopwatch started,
        CancellationToken cancellationToken)
        => SendRequestAsync(
            providerName,
            model,
            httpRequest,
            started,
            ParseChatCompletionBody,
            cancellationToken);

    protected async Task<ReviewModelResponse> SendRequestAsync(
        string providerName,
        string model,
        HttpRequestMessage httpRequest,
        Stopwatch started,
        Func<string, string, string, TimeSpan, ReviewModelResponse> parseSuccessBody,
        CancellationToken cancellationToken)
    {
        // Added on each send; each attempt uses a new message, so the header is not duplicated
        // across the retry.
        httpRequest.Headers.UserAgent.ParseAdd(RadarUserAgent.Value);

        // A new timeout source per call, linked with the caller's token, so either one cancels the
        // send and the read.
        using var timeout = new CancellationTokenSource(ReviewModelHttp.RequestTimeout(Settings));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeout.Token);

        try
        {
            // The body is read even for failure statuses, so the error mapper can see the
            // provider's error text.
            using var httpResponse = await HttpClient.SendAsync(httpRequest, linked.Token);
            var responseBody = await httpResponse.Content.ReadAsStringAsync(linked.Token);

            if (!httpResponse.IsSuccessStatusCode)
            {
                return Failure(
                    providerName,
                    model,
                    started.Elapsed,
                    ProviderHttpErrorMapper.Map(httpResponse.StatusCode, responseBody));
            }

            return parseSuccessBody(responseBody, providerName, model, started.Elapsed);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reported as a timeout only when the caller's token is not cancelled; caller
            // cancellation escapes as OperationCanceledException.
            return Failure(
                providerName,
                model,
                started.Elapsed,
                ProviderHttpErrorMapper.Timeout());
        }
        catch (HttpRequestException exception)
        {
            // The endpoint hint is included only when the base URL is local.
            return Failure(
                providerName,
                model,
                started.Elapsed,
                ProviderHttpErrorMapper.RequestFailed(
                    exception,
                    ProviderSafety.IsLocalUrl(Settings.BaseUrl)));
        }
        catch (JsonException)
        {
            // Also catches parse errors thrown by parseSuccessBody, since the parser runs inside
            // this try.
            return Failure(
                providerName,
                model,
                started.Elapsed,
                ProviderHttpErrorMapper.MalformedResponse());
        }
    }

    private ReviewModelResponse ParseChatCompletionBody(
        string responseBody,
        string providerName,
        string model,
        TimeSpan elapsed)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        // Takes choices[0].message.content and falls back to a top-level response string; a
        // missing or non-string value gives null instead of throwing.
        var rawContent = ReadString(root, "choices", 0, "message", "content")
                         ?? ReadString(root, "response");
        var content = ThinkingModeHeuristics.StripThinkingBlocks(rawContent);

        if (string.IsNullOrWhiteSpace(content))
        {
            var reasoning = ReadString(
                root,
                "choices", 0, "message", "reasoning_content")
                ?? ReadString(
                    root,
                    "choices", 0, "message", "reasoning");
            var finishReason = ReadString(
                root,
                "choices", 0, "finish_reason");

            // Tells a truncated reply from a broken one. If reasoning or raw text exists and
            // finish_reason is length, the token limit is blamed. For example, null content,
            // filled reasoning_content and finish_reason length give OutputTokenLimit, while the
            // same with finish_reason stop gives MalformedResponse.
            var error = (!string.IsNullOrWhiteSpace(reasoning)
                         || !string.IsNullOrWhiteSpace(rawContent))
                        && string.Equals(
                            finishReason,
                            "length",
                            StringComparison.OrdinalIgnoreCase)
                ? ProviderHttpErrorMapper.OutputTokenLimit()
                : ProviderHttpErrorMapper.MalformedResponse();

            return Failure(providerName, model, elapsed, error);
        }

        // FinishReason is passed through from the body and may be null; Usage is null when the
        // body has no usage object.
        return new ReviewModelResponse(
            IsSuccess: true,
            Content: content,
            Usage: ReadUsage(root),
            Error: null,
            ProviderName: providerName,
            Model: model,
            FinishReason: ReadString(
                root,
                "choices", 0, "finish_reason"),
            Duration: elapsed,
            Metadata: new Dictionary<string, string>
            {
                ["providerType"] = ProviderType.ToString()
            });
    }

    protected virtual Uri BuildChatCompletionsUri()
    {
        var baseUrl = (Settings.BaseUrl ?? "https://api.openai.com/v1").TrimEnd('/');

        if (baseUrl.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            return new Uri(baseUrl, UriKind.Absolute);

        return new Uri(
            baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
                ? $"{baseUrl}/chat/completions"
                : $"{baseUrl}/v1/chat/completions",
            UriKind.Absolute);
    }

    /// <summary>
    /// The web defaults' camelCase policy leaves the lower-case and snake_case anonymous member
    /// names as written. WhenWritingNull is what removes optional fields that are null, for this
    /// client and for the Ollama client.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Serialize a request body using the shared JSON options.
    /// </summary>
    public static HttpContent JsonContent(object value)
        => new StringContent(
            JsonSerializer.Serialize(value, JsonOptions),
            Encoding.UTF8,
            "application/json");

    /// <summary>
    /// A configured deployment name is reported in preference to the model name.
    /// </summary>
    protected ProviderConnectivityTestResult ToTestResult(ReviewModelResponse response)
        => new(
            IsSuccess: response.IsSuccess,
            ProviderName: response.ProviderName,
            ProviderType: ProviderType,
            ModelOrDeployment: Settings.DeploymentName ?? Settings.Model ?? string.Empty,
            Duration: response.Duration,
            Message: response.IsSuccess
                ? "Provider test succeeded."
                : response.Error?.Message ?? "Provider test failed.",
            Usage: response.Usage,
            Capabilities: GetCapabilities(),
            Error: response.Error,
            TestedAt: DateTimeOffset.UtcNow);

    /// <summary>
    /// Every failure has empty content, no usage, no finish reason and empty metadata; the Ollama
    /// client builds its failures here too.
    /// </summary>
    public static ReviewModelResponse Failure(
        string providerName,
        string model,
        TimeSpan duration,
        ReviewModelError error) => new(
            IsSuccess: false,
            Content: string.Empty,
            Usage: null,
            Error: error,
            ProviderName: providerName,
            Model: model,
            FinishReason: null,
            Duration: duration,
            Metadata: new Dictionary<string, string>());

    private static ReviewModelUsage? ReadUsage(JsonElement root)
    {
        if (!root.TryGetProperty("usage", out var usage))
            return null;

        // Each count is null on its own when it is missing, not a number, or outside the int
        // range.
        return new ReviewModelUsage(
            PromptTokens: ReadInt(usage, "prompt_tokens"),
            CompletionTokens: ReadInt(usage, "completion_tokens"),
            TotalTokens: ReadInt(usage, "total_tokens"));
    }

    protected static int? ReadInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Walks a path of property names and int indexes, returning null at the first step that does
    /// not fit. Example: choices, 0, message, content on a body whose choices array is empty fails
    /// the length check and returns null. A final value that is a number or JSON null also gives
    /// null.
    /// </summary>
    protected static string? ReadString(JsonElement element, params object[] path)
    {
        var current = element;
        foreach (var segment in path)
        {
            if (segment is int index)
            {
                if (current.ValueKind != JsonValueKind.Array
                    || current.GetArrayLength() <= index)
                    return null;

                current = current[index];
                continue;
            }

            // Every non-int segment is cast to string, so a segment of any other type throws
            // InvalidCastException.
            if (current.ValueKind != JsonValueKind.Object
                || !current.TryGetProperty((string)segment, out current))
                return null;
        }

        return current.ValueKind == JsonValueKind.String
            ? current.GetString()
            : null;
    }
}
