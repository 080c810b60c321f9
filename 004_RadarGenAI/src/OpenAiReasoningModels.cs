namespace Radar.GenAI;

/// <summary>
/// Recognises OpenAI reasoning models (the o-series and the GPT-5 family). They reject
/// <c>max_tokens</c> and a non-default <c>temperature</c>, and take
/// <c>max_completion_tokens</c> instead.
/// </summary>
public static class OpenAiReasoningModels
{
    private static readonly string[] OSeriesPrefixes = ["o1", "o3", "o4"];

    public static bool IsReasoningModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        var name = model.Trim().ToLowerInvariant();

        // "openai/o3-mini" (OpenRouter style) or "models/gpt-5": judge the last segment.
        var slash = name.LastIndexOf('/');
        if (slash >= 0)
        {
            name = name[(slash + 1)..];
        }

        foreach (var prefix in OSeriesPrefixes)
        {
            if (name == prefix || name.StartsWith(prefix + "-", StringComparison.Ordinal))
            {
                return true;
            }
        }

        // gpt-5, gpt-5-mini, gpt-5.1, gpt-5-nano…; the "-chat" variants are ordinary chat models.
        if (name.StartsWith("gpt-5", StringComparison.Ordinal))
        {
            return !name.Contains("-chat", StringComparison.Ordinal);
        }

        return false;
    }
}
