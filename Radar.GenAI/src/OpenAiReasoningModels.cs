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
        var name = model?.Trim().ToLowerInvariant() ?? string.Empty;
        if (OSeriesPrefixes.Any(prefix => name == prefix || name.StartsWith(prefix + "-", StringComparison.Ordinal)))
        {
            return true;
        }

        // gpt-5, gpt-5-mini, gpt-5.1…; the "-chat" variants are ordinary chat models.
        return name.StartsWith("gpt-5", StringComparison.Ordinal) && !name.Contains("-chat", StringComparison.Ordinal);
    }
}
