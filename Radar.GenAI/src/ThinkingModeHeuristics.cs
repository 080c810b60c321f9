using System.Text.RegularExpressions;
using Radar.Domain.Settings;

namespace Radar.GenAI;

/// <summary>
/// Decides whether to ask a model not to "think" (emit hidden reasoning before its answer),
/// and removes reasoning blocks from what a model returns. Reviews need the final answer
/// only, and reasoning spends the output-token budget the answer needs.
/// </summary>
public static partial class ThinkingModeHeuristics
{
    /// <summary>The <see cref="GenAiProviderSettings.ExtraParameters"/> key ("true"/"false") that sets it.</summary>
    private const string DisableThinkingKey = "disableThinking";

    /// <summary>
    /// Model-name fragments of local models that think by default and can be told not to.
    /// </summary>
    private static readonly string[] ThinkingModelMarkers =
    [
        "qwen3", "qwq", "deepseek-r1", "deepseek-v3.1", "magistral", "phi4-reasoning", "phi-4-reasoning", "cogito", "glm-4.5", "glm-z1"
    ];

    /// <summary>
    /// For local providers (Ollama, LM Studio): true when the settings ask for thinking to be
    /// off, or when they say nothing and the model is one that thinks by default.
    /// </summary>
    public static bool ShouldDisableThinking(GenAiProviderSettings settings, string? model)
        => IsExplicitlyConfigured(settings, out var disableThinking) ? disableThinking : IsThinkingModel(model);

    /// <summary>
    /// True when the model honours the Qwen3-style <c>/no_think</c> directive in a user message.
    /// </summary>
    public static bool SupportsNoThinkDirective(string? model)
        => model?.Contains("qwen3", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// True when the provider's extra parameters state a thinking preference;
    /// <paramref name="disableThinking"/> is then that preference (true = no thinking).
    /// </summary>
    public static bool IsExplicitlyConfigured(GenAiProviderSettings settings, out bool disableThinking)
    {
        disableThinking = false;
        return settings.ExtraParameters.TryGetValue(DisableThinkingKey, out var value)
               && bool.TryParse(value, out disableThinking);
    }

    /// <summary>
    /// Removes <c>&lt;think&gt;…&lt;/think&gt;</c> (and <c>&lt;thinking&gt;</c>) blocks. A closing tag
    /// with no opening one (the template opened it) drops everything before it; an opening tag
    /// that never closes (the answer was cut off while thinking) drops everything after it.
    /// Returns null for null input.
    /// </summary>
    public static string? StripThinkingBlocks(string? content)
    {
        if (content is null)
        {
            return null;
        }

        var text = CompleteBlock().Replace(content, string.Empty);

        var close = CloseTag().Matches(text);
        if (close.Count > 0)
        {
            var last = close[^1];
            text = text[(last.Index + last.Length)..];
        }

        var open = OpenTag().Match(text);
        if (open.Success)
        {
            text = text[..open.Index];
        }

        return text.Trim();
    }

    private static bool IsThinkingModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        foreach (var marker in ThinkingModelMarkers)
        {
            if (model.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                // Qwen3 "instruct-2507" and coder builds do not think.
                return !(marker == "qwen3"
                         && (model.Contains("instruct", StringComparison.OrdinalIgnoreCase)
                             || model.Contains("coder", StringComparison.OrdinalIgnoreCase)));
            }
        }

        return false;
    }

    [GeneratedRegex(@"<(think|thinking)>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex CompleteBlock();

    [GeneratedRegex(@"</(think|thinking)>", RegexOptions.IgnoreCase)]
    private static partial Regex CloseTag();

    [GeneratedRegex(@"<(think|thinking)>", RegexOptions.IgnoreCase)]
    private static partial Regex OpenTag();
}
