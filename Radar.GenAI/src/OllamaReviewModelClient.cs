/*
 * Sends review prompts to an Ollama server's native chat endpoint and turns the reply into a
 * review response. CompleteAsync builds one non-streamed request, optionally asking the server to
 * skip thinking. It turns HTTP errors, timeouts, transport failures and unparseable bodies into
 * failure responses, using the static helpers of the OpenAI-compatible client, instead of
 * throwing. TestConnectionAsync runs a fixed short prompt through CompleteAsync and wraps the
 * outcome with GetCapabilities. Settings and the HTTP client are fixed at construction and used by
 * every call.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Radar.Domain.GenAI;
using Radar.Domain.Http;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Ollama native /api/chat — still sends <c>think: false</c> (Ollama-native only;
/// OpenAI-compatible Ollama uses <c>reasoning_effort</c> in the shared client).
/// </summary>
public sealed class OllamaReviewModelClient : IReviewModelClient
{
    private readonly GenAiProviderSettings _settings;
    private readonly HttpClient _httpClient;

    public OllamaReviewModelClient(ReviewModelClientOptions options)
    {
        _settings = options.Settings;
        // Without an injected client the shared fallback client is used; nothing here disposes it,
        // so this class does not own its HTTP client.
        _httpClient = options.HttpClient ?? ReviewModelHttp.SharedFallbackClient;
    }

    public async Task<ReviewModelResponse> CompleteAsync(
        ReviewModelRequest request,
        CancellationToken cancellationToken)
    {
        // Started before the body is built, so every returned Duration, success or failure, covers
        // serialization and the whole round trip.
        var started = Stopwatch.StartNew();
        var disableThinking = ThinkingModeHeuristics.ShouldDisableThinking(
            _settings,
            request.Model);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, BuildChatUri());
        // The shared serializer drops null members, so think is sent as false only when thinking
        // should be disabled and is omitted otherwise. Request temperature and output limit
        // override the settings; num_ctx always comes from settings.
        httpRequest.Content = OpenAiCompatibleReviewModelClient.JsonContent(new
        {
            model = request.Model,
            messages = request.Messages.Select(message => new
            {
                role = message.Role,
                content = message.Content
            }).ToArray(),
            stream = false,
            think = disableThinking ? (object?)false : null,
            options = new
            {
                temperature = request.Temperature ?? _settings.Temperature,
                num_predict = request.MaxOutputTokens ?? _settings.MaxOutputTokens,
                num_ctx = _settings.ContextWindow
            }
        });

        try
        {
            httpRequest.Headers.UserAgent.ParseAdd(RadarUserAgent.Value);

            // The per-provider timeout is linked with the caller's token, so either one can abort
            // both the send and the body read.
            using var timeout = new CancellationTokenSource(
                ReviewModelHttp.RequestTimeout(_settings));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeout.Token);
            using var response = await _httpClient.SendAsync(httpRequest, linked.Token);
            var body = await response.Content.ReadAsStringAsync(linked.Token);

            // Non-success statuses are mapped from the status code and body text instead of
            // throwing.
            if (!response.IsSuccessStatusCode)
            {
                return OpenAiCompatibleReviewModelClient.Failure(
                    _settings.Name,
                    request.Model,
                    started.Elapsed,
                    ProviderHttpErrorMapper.Map(response.StatusCode, body));
            }

            // A missing message or content property yields null, which then fails as malformed
            // below. A body that is not JSON throws JsonException, caught further down.
            using var document = JsonDocument.Parse(body);
            var rawContent = document.RootElement
                .TryGetProperty("message", out var message)
                && message.TryGetProperty("content", out var content)
                    ? content.GetString()
                    : null;
            // The stripped text, not the raw text, decides emptiness and becomes the returned
            // content.
            var assistantContent = ThinkingModeHeuristics.StripThinkingBlocks(rawContent);

            if (string.IsNullOrWhiteSpace(assistantContent))
            {
                return OpenAiCompatibleReviewModelClient.Failure(
                    _settings.Name,
                    request.Model,
                    started.Elapsed,
                    ProviderHttpErrorMapper.MalformedResponse());
            }

            // The native body is not read for usage or a finish reason, so Usage is null and
            // FinishReason is always stop.
            return new ReviewModelResponse(
                IsSuccess: true,
                Content: assistantContent,
                Usage: null,
                Error: null,
                ProviderName: _settings.Name,
                Model: request.Model,
                FinishReason: "stop",
                Duration: started.Elapsed,
                Metadata: new Dictionary<string, string>
                {
                    ["providerType"] = nameof(GenAiProviderType.Ollama)
                });
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout fired and the caller did not cancel; caller
            // cancellation escapes as OperationCanceledException.
            return OpenAiCompatibleReviewModelClient.Failure(
                _settings.Name,
                request.Model,
                started.Elapsed,
                ProviderHttpErrorMapper.Timeout());
        }
        catch (HttpRequestException exception)
        {
            // Transport failures here always carry the endpoint hint, whereas the
            // OpenAI-compatible client adds it only for local URLs.
            return OpenAiCompatibleReviewModelClient.Failure(
                _settings.Name,
                request.Model,
                started.Elapsed,
                ProviderHttpErrorMapper.RequestFailed(
                    exception,
                    includeEndpointHint: true));
        }
        catch (JsonException)
        {
            return OpenAiCompatibleReviewModelClient.Failure(
                _settings.Name,
                request.Model,
                started.Elapsed,
                ProviderHttpErrorMapper.MalformedResponse());
        }
    }

    public async Task<ProviderConnectivityTestResult> TestConnectionAsync(
        CancellationToken cancellationToken)
    {
        // The clamp keeps the probe's output limit within 64 to 512: unset gives 128, a configured
        // 4096 becomes 512, and 16 becomes 64. A missing model name is sent as the literal
        // placeholder.
        var response = await CompleteAsync(new ReviewModelRequest(
            ProviderName: _settings.Name,
            Model: _settings.Model ?? "model",
            Messages:
            [
                new ReviewModelMessage(
                    "system",
                    "Return only the final answer. Do not include reasoning."),
                new ReviewModelMessage(
                    "user",
                    "Reply exactly: Diffsift provider test OK.")
            ],
            MaxOutputTokens: Math.Clamp(_settings.MaxOutputTokens ?? 128, 64, 512),
            Temperature: 0,
            false,
            null,
            null,
            new Dictionary<string, string>()),
            cancellationToken);

        return new ProviderConnectivityTestResult(
            IsSuccess: response.IsSuccess,
            ProviderName: _settings.Name,
            ProviderType: GenAiProviderType.Ollama,
            ModelOrDeployment: _settings.Model ?? string.Empty,
            Duration: response.Duration,
            Message: response.IsSuccess
                ? "Provider test succeeded."
                : response.Error?.Message ?? "Provider test failed.",
            Usage: response.Usage,
            Capabilities: GetCapabilities(),
            Error: response.Error,
            TestedAt: DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Local detection uses the same default base URL as BuildChatUri when none is configured.
    /// </summary>
    public ReviewModelCapabilities GetCapabilities() => new(
        SupportsChat: true,
        SupportsStreaming: false,
        SupportsJsonMode: false,
        SupportsStructuredOutput: false,
        SupportsUsageReporting: true,
        IsLocal: ProviderSafety.IsLocalUrl(_settings.BaseUrl ?? "http://localhost:11434"),
        ContextWindow: _settings.ContextWindow,
        Notes: new[]
        {
            "Uses Ollama native /api/chat mapping."
        });

    private Uri BuildChatUri()
    {
        var baseUrl = (_settings.BaseUrl ?? "http://localhost:11434").TrimEnd('/');
        return baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
            ? new Uri($"{baseUrl}/chat", UriKind.Absolute)
            : new Uri($"{baseUrl}/api/chat", UriKind.Absolute);
    }
}
