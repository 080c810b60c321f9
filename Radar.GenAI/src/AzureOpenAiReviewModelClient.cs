/*
 * Talks to Azure OpenAI through one of two request shapes, chosen on each call from the configured
 * base URL: the Responses API when the URL path ends in /responses, otherwise the deployment
 * chat-completions route. Both send the key in the api-key header and report the deployment name,
 * falling back to the request's model. The chat path relies on the base class's send and error
 * mapping and, for models not recognized as reasoning models, retries once in reasoning shape when
 * the service rejects the token parameter. The Responses path hands its own body parser to the
 * base class's generic send.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Radar.Domain.GenAI;

namespace Radar.GenAI;

public sealed class AzureOpenAiReviewModelClient : OpenAiCompatibleReviewModelClient
{
    /// <summary>
    /// Used only when settings give no ApiVersion and the base URL carries no api-version of its
    /// own.
    /// </summary>
    private const string DefaultResponsesApiVersion = "2025-04-01-preview";

    public AzureOpenAiReviewModelClient(ReviewModelClientOptions options)
        : base(options, Domain.Settings.GenAiProviderType.AzureOpenAi)
    {
    }

    /// <summary>
    /// JSON mode is reported because both paths send a json_object format when PreferJson is set;
    /// the note names whichever endpoint the base URL selects.
    /// </summary>
    public override ReviewModelCapabilities GetCapabilities()
    {
        return new ReviewModelCapabilities(
            SupportsChat: true,
            SupportsStreaming: false,
            SupportsJsonMode: true,
            SupportsStructuredOutput: false,
            SupportsUsageReporting: true,
            IsLocal: ProviderSafety.IsLocalUrl(Settings.BaseUrl),
            ContextWindow: Settings.ContextWindow,
            Notes: new[]
            {
                UsesResponsesEndpoint
                    ? "Uses the Azure OpenAI Responses API endpoint from the base URL."
                    : "Uses Azure OpenAI deployment chat completions mapping."
            });
    }

    public override async Task<ReviewModelResponse> CompleteAsync(ReviewModelRequest request, CancellationToken cancellationToken)
    {
        // One stopwatch is handed to whichever path runs, so a chat retry's time is counted in the
        // reported Duration.
        var stopwatch = Stopwatch.StartNew();
        return UsesResponsesEndpoint
            ? await CompleteViaResponsesApiAsync(request, stopwatch, cancellationToken)
            : await CompleteViaChatCompletionsAsync(request, stopwatch, cancellationToken);
    }

    private async Task<ReviewModelResponse> CompleteViaChatCompletionsAsync(
        ReviewModelRequest request,
        Stopwatch started,
        CancellationToken cancellationToken)
    {
        // The deployment name drives reasoning detection and the reported model; the chat body
        // itself carries no model field, because the deployment is already in the URI.
        var model = Settings.DeploymentName ?? request.Model;
        var reasoningModel = OpenAiReasoningModels.IsReasoningModel(model);
        var maxOutputTokens = request.MaxOutputTokens ?? Settings.MaxOutputTokens;

        using (var httpRequest = BuildRequest(reasoningModel))
        {
            var response = await SendChatRequestAsync(request.ProviderName, model, httpRequest, started, cancellationToken);
            // The first answer stands unless the model was not recognized as a reasoning model and
            // the error mentions max_completion_tokens.
            if (reasoningModel || !IsReasoningParameterRejection(response))
            {
                return response;
            }
        }

        // Azure deployments backed by reasoning models reject `max_tokens`
        // with the same 400 OpenAI raises. Downgrade once and retry.
        using var retry = BuildRequest(reasoningShape: true);
        // Only one retry is made and its outcome is returned as is; the shared stopwatch keeps
        // running across both attempts.
        return await SendChatRequestAsync(request.ProviderName, model, retry, started, cancellationToken);

        // Captures the request and token limit, so both attempts carry the same messages and
        // differ only in shape.
        HttpRequestMessage BuildRequest(bool reasoningShape)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, BuildChatCompletionsUri());
            AddApiKeyHeader(message);
            // Reasoning shape drops temperature and moves the limit from max_tokens to
            // max_completion_tokens; a limit of 800 goes out as max_completion_tokens 800.
            message.Content = JsonContent(new
            {
                messages = request.Messages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
                temperature = reasoningShape ? null : (decimal?)(request.Temperature ?? Settings.Temperature),
                max_tokens = reasoningShape ? null : maxOutputTokens,
                max_completion_tokens = reasoningShape ? maxOutputTokens : null,
                stream = false,
                response_format = request.PreferJson ? new { type = "json_object" } : null
            });
            return message;
        }
    }

    /// <summary>
    /// Matches on the error text only; failures that do not mention max_completion_tokens are never
    /// retried.
    /// </summary>
    private static bool IsReasoningParameterRejection(ReviewModelResponse response)
        => !response.IsSuccess
           && (response.Error?.Message?.Contains("max_completion_tokens", StringComparison.OrdinalIgnoreCase) ?? false);

    private async Task<ReviewModelResponse> CompleteViaResponsesApiAsync(
        ReviewModelRequest request,
        Stopwatch started,
        CancellationToken cancellationToken)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, BuildResponsesUri());
        AddApiKeyHeader(httpRequest);
        // Messages go in the input field; no temperature is sent on this path, and JSON output is
        // requested through text.format.
        httpRequest.Content = JsonContent(new
        {
            model = Settings.DeploymentName ?? request.Model,
            input = request.Messages.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
            max_output_tokens = request.MaxOutputTokens ?? Settings.MaxOutputTokens,
            text = request.PreferJson ? new { format = new { type = "json_object" } } : null
        });

        // ParseResponsesBody is passed as the parser the shared send path applies to the body.
        return await SendRequestAsync(
            request.ProviderName,
            Settings.DeploymentName ?? request.Model,
            httpRequest,
            started,
            ParseResponsesBody,
            cancellationToken);
    }

    private ReviewModelResponse ParseResponsesBody(string body, string providerName, string model, TimeSpan elapsed)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        var content = ReadResponsesOutputText(root);
        // No output text is a failure; when the incomplete_details reason is max_output_tokens it
        // is reported as a token-limit error, otherwise as malformed.
        if (string.IsNullOrWhiteSpace(content))
        {
            var error = string.Equals(ReadString(root, "incomplete_details", "reason"), "max_output_tokens", StringComparison.OrdinalIgnoreCase)
                ? ProviderHttpErrorMapper.OutputTokenLimit()
                : ProviderHttpErrorMapper.MalformedResponse();
            return Failure(providerName, model, elapsed, error);
        }

        // FinishReason here is the response's status string, not a stop reason.
        return new ReviewModelResponse(
            true,
            content,
            ReadResponsesUsage(root),
            Error: null,
            ProviderName: providerName,
            Model: model,
            FinishReason: ReadString(root, "status"),
            Duration: elapsed,
            Metadata: new Dictionary<string, string>
            {
                ["providerType"] = ProviderType.ToString()
            });
    }

    private static string? ReadResponsesOutputText(JsonElement root)
    {
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var builder = new StringBuilder();
        foreach (var item in output.EnumerateArray())
        {
            // Output items that are not messages, such as reasoning items, are skipped.
            if (!string.Equals(ReadString(item, "type"), "message", StringComparison.OrdinalIgnoreCase)
                || !item.TryGetProperty("content", out var content)
                || content.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var part in content.EnumerateArray())
            {
                // Only output_text parts are kept, appended with no separator.
                if (string.Equals(ReadString(part, "type"), "output_text", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(ReadString(part, "text"));
                }
            }
        }

        return builder.Length == 0 ? null : builder.ToString();
    }

    private static ReviewModelUsage? ReadResponsesUsage(JsonElement root)
    {
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Unlike the chat path, the total is taken from the service's total_tokens, not computed.
        return new ReviewModelUsage(
            ReadInt(usage, "input_tokens"),
            ReadInt(usage, "output_tokens"),
            ReadInt(usage, "total_tokens"));
    }

    private void AddApiKeyHeader(HttpRequestMessage httpRequest)
    {
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            // Azure keys go in an api-key header rather than a bearer token; a blank key sends no
            // header.
            httpRequest.Headers.Add("api-key", ApiKey);
        }
    }

    /// <summary>
    /// Query strings are outside AbsolutePath, so a base URL whose path ends in /responses/ still
    /// matches even when it carries ?api-version.
    /// </summary>
    private bool UsesResponsesEndpoint
        => Uri.TryCreate(Settings.BaseUrl?.Trim(), UriKind.Absolute, out var uri) &&
           uri.AbsolutePath.TrimEnd('/').EndsWith("/responses", StringComparison.OrdinalIgnoreCase);

    private Uri BuildResponsesUri()
    {
        var baseUrl = (Settings.BaseUrl ?? string.Empty).Trim().TrimEnd('/');
        // A base URL that already names an api-version is used verbatim.
        if (baseUrl.Contains("api-version=", StringComparison.OrdinalIgnoreCase))
        {
            return new Uri(baseUrl, UriKind.Absolute);
        }

        var apiVersion = string.IsNullOrWhiteSpace(Settings.ApiVersion) ? DefaultResponsesApiVersion : Settings.ApiVersion;
        // Otherwise the escaped version is appended as the only query parameter.
        return new Uri($"{baseUrl}?api-version={Uri.EscapeDataString(apiVersion)}", UriKind.Absolute);
    }

    protected override Uri BuildChatCompletionsUri()
    {
        var baseUrl = (Settings.BaseUrl ?? string.Empty).TrimEnd('/');
        var deployment = Uri.EscapeDataString(Settings.DeploymentName ?? string.Empty);
        var apiVersion = string.IsNullOrWhiteSpace(Settings.ApiVersion) ? "2024-10-21" : Settings.ApiVersion!;
        // The deployment name is escaped into the path, so "my model" becomes "my%20model"; a
        // blank ApiVersion falls back to the built-in version.
        return new Uri($"{baseUrl}/openai/deployments/{deployment}/chat/completions?api-version={Uri.EscapeDataString(apiVersion)}", UriKind.Absolute);
    }
}
