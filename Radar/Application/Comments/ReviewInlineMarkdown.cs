using System.Text.RegularExpressions;
using Radar.Application.Reviews;

namespace Radar.Application.Comments;

/// <summary>
/// Short Markdown fragments of a review (summaries, explanations, comment drafts) as safe HTML.
/// </summary>
public static partial class ReviewInlineMarkdown
{
    public static string ToHtml(string text) => MarkdigMarkdownPreviewRenderer.ToSafeHtml(text);

    /// <summary>Drops a leading "Explanation:" label that models often put before the text.</summary>
    public static string StripExplanationLabel(string text) => ExplanationLabel().Replace(text, string.Empty, 1);

    [GeneratedRegex(@"^\s*(\*\*|__)?explanation\s*:\s*(\*\*|__)?\s*", RegexOptions.IgnoreCase)]
    private static partial Regex ExplanationLabel();
}
