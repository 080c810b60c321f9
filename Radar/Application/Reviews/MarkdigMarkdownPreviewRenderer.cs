/*
 * Turns review Markdown into HTML through one shared Markdig pipeline and lists its headings as
 * line ranges. Rendering escapes raw HTML and rewrites any link or autolink whose scheme is not
 * http, https or mailto to "#". ExtractSections parses with the same pipeline but reads each
 * heading's text from the raw source lines. Its line array must therefore line up with the
 * zero-based block lines Markdig reports.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Renders review Markdown to HTML with raw HTML disabled (it is shown as text) and links limited
/// to web, mail and in-page targets, and lists the headings of a pack.
/// </summary>
public sealed class MarkdigMarkdownPreviewRenderer : IMarkdownPreviewRenderer
{
    /// <summary>
    /// Built once and reused for both Parse and ToHtml, so the pipe-table, emphasis and task-list
    /// extensions apply when parsing and when rendering.
    /// </summary>
    private static readonly MarkdownPipeline SafePipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseEmphasisExtras()
        .UseTaskLists()
        .DisableHtml()
        .Build();

    public string RenderToSafeHtml(string markdown) => ToSafeHtml(markdown);

    public IReadOnlyList<MarkdownSectionSummary> ExtractSections(string markdown, int maxSections = 200)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return [];
        }

        // Splits on \r\n, a lone \r and \n alike, so the array can be indexed directly by
        // HeadingBlock.Line.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // A negative maxSections is clamped to 0, which yields an empty list.
        var headings = Markdown.Parse(markdown, SafePipeline).Descendants<HeadingBlock>().Take(Math.Max(0, maxSections)).ToArray();
        var sections = new List<MarkdownSectionSummary>();
        for (var index = 0; index < headings.Length; index++)
        {
            var heading = headings[index];
            // Text comes from the raw line with leading '#' marks stripped, so "## Risk Level"
            // gives "Risk Level". A setext heading keeps its text line unchanged.
            var text = heading.Line < lines.Length ? lines[heading.Line].Trim().TrimStart('#').Trim() : string.Empty;
            var endLine = index + 1 < headings.Length ? headings[index + 1].Line : lines.Length;
            sections.Add(new MarkdownSectionSummary(text, heading.Level, heading.Line + 1, endLine));
        }

        return sections;
    }

    internal static string ToSafeHtml(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        var document = Markdown.Parse(markdown, SafePipeline);
        foreach (var link in document.Descendants<LinkInline>())
        {
            // Relative targets pass unchanged, while a target like "javascript:x" becomes "#".
            // Images are LinkInline nodes too, so their sources go through the same check.
            if (!IsSafeUrl(link.Url))
            {
                link.Url = "#";
            }
        }

        foreach (var autolink in document.Descendants<AutolinkInline>())
        {
            if (!IsSafeUrl(autolink.Url))
            {
                autolink.Url = "#";
            }
        }

        return document.ToHtml(SafePipeline);
    }

    private static bool IsSafeUrl(string? url)
    {
        var value = url?.Trim() ?? string.Empty;
        var colon = value.IndexOf(':', StringComparison.Ordinal);
        // There is no scheme when there is no colon, or when a '/', '?' or '#' comes before the
        // first colon. Examples are "docs/a:b", "#x" and a null or empty URL, and these are kept.
        if (colon < 0 || value[..colon].IndexOfAny(['/', '?', '#']) >= 0)
        {
            return true;
        }

        var scheme = value[..colon];
        return scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase);
    }
}
