/*
 * Stands in for the GenAI providers' HTTP APIs: OpenAI-compatible chat completions and model list
 * (also LM Studio), Azure OpenAI deployment chat completions and the Responses API, Ollama's
 * /api/chat and /api/tags, and Anthropic's /v1/messages. StandInModel writes the answer; these
 * endpoints speak each wire format, check keys and headers, count tokens and cut an answer that
 * goes past the request's output-token limit (finish reason "length" / "max_tokens").
 */
using System.Text.Json;

namespace Radar.Stubs;

internal static class GenAiStub
{
    private static long _sequence;

    private sealed record Reply(string Text, bool Truncated, int PromptTokens, int CompletionTokens);

    public static void Map(IEndpointRouteBuilder app, GenAiData data)
    {
        app.MapGet("/v1/models", () => Json(new
        {
            @object = "list",
            data = data.Models.Select(model => new { id = model.Id, @object = "model", owned_by = "organization_owner" })
        }));

        // Every model is reported with format gguf and quantization Q4_K_M, whatever it is,
        // whereas Ollama reports each model's own details.
        app.MapGet("/api/tags", () => Json(new
        {
            models = data.Models.Select(model => new
            {
                name = model.Id,
                model = model.Id,
                size = model.SizeBytes,
                digest = StubText.Sha1(model.Id),
                details = new { format = "gguf", family = model.Family, parameter_size = model.ParameterSize, quantization_level = "Q4_K_M" }
            })
        }));

        // A request with no bearer header gets an answer without any key check, as with LM Studio;
        // OpenAI itself answers such a request with 401.
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
            Bearer(request) is { } key && !Accepted(data, key)
                ? OpenAiError(401, "Incorrect API key provided.", "invalid_api_key")
                : await ChatCompletion(request, data, deployment: null));

        app.MapPost("/openai/deployments/{deployment}/chat/completions", async (HttpRequest request, string deployment) =>
            AzureCheck(request, data) ?? (Deployed(data, deployment) ? await ChatCompletion(request, data, deployment) : NoDeployment(deployment)));

        app.MapPost("/openai/responses", (HttpRequest request) => AzureResponses(request, data));
        app.MapPost("/openai/v1/responses", (HttpRequest request) => AzureResponses(request, data));

        app.MapPost("/api/chat", async (HttpRequest request) =>
        {
            var body = await StubHttp.ReadJsonAsync(request) ?? default;
            var model = StubHttp.String(body, "model");
            if (string.IsNullOrWhiteSpace(model)) return Json(new { error = "model is required" }, 400);
            if (!data.Models.Any(m => m.Id == model || m.Id == model + ":latest")) return Json(new { error = $"model '{model}' not found, try pulling it first" }, 404);
            // Ollama streams unless stream is false. Here only an explicit true is refused, and a
            // request without the field gets a single JSON answer.
            if (body.TryGetProperty("stream", out var stream) && stream.ValueKind == JsonValueKind.True) return Json(new { error = "this stand-in answers with stream=false only" }, 400);
            var messages = Messages(body, "messages");
            if (messages.Count == 0) return Json(new { error = "messages are required" }, 400);
            var limit = body.TryGetProperty("options", out var options) ? StubHttp.Int(options, "num_predict") : null;
            var reply = Answer(messages, body.TryGetProperty("format", out _), limit);
            return Json(new
            {
                model,
                created_at = DateTime.UtcNow,
                message = new { role = "assistant", content = reply.Text },
                done = true,
                done_reason = reply.Truncated ? "length" : "stop",
                prompt_eval_count = reply.PromptTokens,
                eval_count = reply.CompletionTokens
            });
        });

        app.MapPost("/v1/messages", async (HttpRequest request) =>
        {
            var key = request.Headers["x-api-key"].ToString();
            if (!Accepted(data, key)) return AnthropicError(401, "authentication_error", key.Length == 0 ? "x-api-key header is required" : "invalid x-api-key");
            if (request.Headers["anthropic-version"].ToString().Length == 0) return AnthropicError(400, "invalid_request_error", "anthropic-version: header is required");
            var body = await StubHttp.ReadJsonAsync(request) ?? default;
            var model = StubHttp.String(body, "model");
            var messages = Messages(body, "messages");
            if (string.IsNullOrWhiteSpace(model) || StubHttp.Int(body, "max_tokens") is not > 0 || messages.Count == 0)
                return AnthropicError(400, "invalid_request_error", "model, max_tokens and messages are required");
            if (messages.Any(m => m.Role is not ("user" or "assistant")))
                return AnthropicError(400, "invalid_request_error", "messages: roles must be user or assistant; put system text in the top-level system field");
            if (StubHttp.String(body, "system") is { Length: > 0 } system) messages.Insert(0, new ChatMessage("system", system));
            var reply = Answer(messages, wantsJson: false, StubHttp.Int(body, "max_tokens"));
            return Json(new
            {
                id = "msg_stub" + Interlocked.Increment(ref _sequence),
                type = "message",
                role = "assistant",
                model,
                content = new[] { new { type = "text", text = reply.Text } },
                stop_reason = reply.Truncated ? "max_tokens" : "end_turn",
                usage = new { input_tokens = reply.PromptTokens, output_tokens = reply.CompletionTokens }
            });
        });
    }

    private static async Task<IResult> ChatCompletion(HttpRequest request, GenAiData data, string? deployment)
    {
        var body = await StubHttp.ReadJsonAsync(request) ?? default;
        var model = deployment ?? StubHttp.String(body, "model");
        var messages = Messages(body, "messages");
        if (string.IsNullOrWhiteSpace(model) || messages.Count == 0) return OpenAiError(400, "model and messages are required.", null);
        if (body.TryGetProperty("stream", out var stream) && stream.ValueKind == JsonValueKind.True) return OpenAiError(400, "This stand-in answers with stream=false only.", null);
        var reply = Answer(messages, body.TryGetProperty("response_format", out var format) && format.ValueKind == JsonValueKind.Object,
            StubHttp.Int(body, "max_completion_tokens") ?? StubHttp.Int(body, "max_tokens"));
        return Json(new
        {
            id = "chatcmpl-stub" + Interlocked.Increment(ref _sequence),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            // LM Studio answers with the model it has loaded; the first listed model plays that part.
            model = deployment ?? (data.Models.Any(m => m.Id == model) ? model : data.Models.FirstOrDefault()?.Id ?? model),
            choices = new[] { new { index = 0, message = new { role = "assistant", content = reply.Text }, finish_reason = reply.Truncated ? "length" : "stop" } },
            usage = new { prompt_tokens = reply.PromptTokens, completion_tokens = reply.CompletionTokens, total_tokens = reply.PromptTokens + reply.CompletionTokens }
        });
    }

    private static async Task<IResult> AzureResponses(HttpRequest request, GenAiData data)
    {
        if (AzureCheck(request, data) is { } failure) return failure;
        var body = await StubHttp.ReadJsonAsync(request) ?? default;
        var model = StubHttp.String(body, "model") ?? "";
        if (!Deployed(data, model)) return NoDeployment(model);
        var messages = Messages(body, "input");
        if (StubHttp.String(body, "input") is { Length: > 0 } text) messages.Add(new ChatMessage("user", text));
        if (messages.Count == 0) return OpenAiError(400, "'input' is required.", null);
        var reply = Answer(messages, body.TryGetProperty("text", out _), StubHttp.Int(body, "max_output_tokens"));
        return Json(new
        {
            id = "resp_stub" + Interlocked.Increment(ref _sequence),
            @object = "response",
            status = reply.Truncated ? "incomplete" : "completed",
            incomplete_details = reply.Truncated ? new { reason = "max_output_tokens" } : null,
            model,
            output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = reply.Text } } } },
            usage = new { input_tokens = reply.PromptTokens, output_tokens = reply.CompletionTokens, total_tokens = reply.PromptTokens + reply.CompletionTokens }
        });
    }

    private static IResult? AzureCheck(HttpRequest request, GenAiData data) =>
        request.Query["api-version"].ToString().Length == 0 ? OpenAiError(400, "The api-version query parameter is required.", "MissingApiVersionParameter")
        : Accepted(data, request.Headers["api-key"].ToString() is { Length: > 0 } key ? key : Bearer(request)) ? null
        : OpenAiError(401, "Access denied: send a valid key in the api-key header.", "401");

    private static Reply Answer(List<ChatMessage> messages, bool wantsJson, int? maxTokens)
    {
        var text = StandInModel.Answer(messages, wantsJson);
        var truncated = maxTokens > 0 && StubText.Tokens(text) > maxTokens;
        // The cut keeps four characters per allowed token rather than stopping at a real token
        // boundary, so it can fall mid-word.
        if (truncated) text = text[..(maxTokens!.Value * 4)];
        return new Reply(text, truncated, messages.Sum(m => StubText.Tokens(m.Content) + 4), StubText.Tokens(text));
    }

    /// <summary>Role/content pairs; content may be a string or a list of text parts.</summary>
    private static List<ChatMessage> Messages(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.Object && m.TryGetProperty("content", out _)).Select(m => new ChatMessage(
                (StubHttp.String(m, "role") ?? "user").ToLowerInvariant(),
                m.GetProperty("content") is var content && content.ValueKind == JsonValueKind.Array
                    ? string.Concat(content.EnumerateArray().Select(part => StubHttp.String(part, "text")))
                    : content.ValueKind == JsonValueKind.String ? content.GetString()! : "")).ToList()
            : [];

    private static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;

    private static bool Accepted(GenAiData data, string? key) =>
        !string.IsNullOrWhiteSpace(key) && (data.ApiKeys is not { Count: > 0 } || data.ApiKeys.Contains(key));

    private static bool Deployed(GenAiData data, string deployment) => (data.AzureDeployments ?? []).Contains(deployment, StringComparer.OrdinalIgnoreCase);

    private static IResult NoDeployment(string deployment) => OpenAiError(404, $"The deployment '{deployment}' does not exist on this resource.", "DeploymentNotFound");

    private static IResult Json(object value, int status = 200) => Results.Json(value, StubHttp.Verbatim, statusCode: status);

    private static IResult OpenAiError(int status, string message, string? code) =>
        Json(new { error = new { message, type = "invalid_request_error", code } }, status);

    private static IResult AnthropicError(int status, string type, string message) => Json(new { type = "error", error = new { type, message } }, status);
}
