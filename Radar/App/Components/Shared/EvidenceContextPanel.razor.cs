/*
 * Renders one evidence item as a collapsible panel. The header is a toggle button with a caret and
 * a collapsed summary, followed by a status badge; when expanded, the body shows the summary,
 * label/value details, code snippets, a note and limitations. The parent owns expansion through
 * IsExpanded and OnToggle. Line wrapping is the only local state, and a single flag covers every
 * snippet in the panel. Each snippet passes through HighlightSnippet, which picks diff line
 * classes, ColorCode highlighting for a known language, or plain escaped text.
 */
using System.Net;
using ColorCode;
using ColorCode.Common;
using ColorCode.Compilation;
using ColorCode.Parsing;
using ColorCode.Styling;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radar.Application.Comments;

namespace Radar.App.Components.Shared;

public class EvidenceContextPanel : ComponentBase
{
    /// <summary>
    /// Static, so one formatter is built per process and shared by every panel. The parser,
    /// compiler dictionary and lock created in CreateSnippetFormatter are shared with it.
    /// </summary>
    private static readonly HtmlClassFormatter SnippetFormatter = CreateSnippetFormatter();
    /// <summary>
    /// One flag for the whole panel: pressing any snippet's wrap button wraps or unwraps all of its
    /// snippets together.
    /// </summary>
    private bool _wrapLines;

    [Parameter]
    [EditorRequired]
    public EvidenceDisplayModel Model { get; set; } = null!;

    /// <summary>
    /// Element id of the panel, so multiple panels on one page can be deep-linked independently.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string AnchorId { get; set; } = string.Empty;

    /// <summary>
    /// When true, the evidence body is rendered below the summary row.
    /// </summary>
    [Parameter]
    public bool IsExpanded { get; set; }

    [Parameter]
    public EventCallback OnToggle { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review-evidence-panel");
        builder.AddAttribute(2, "id", AnchorId);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "review-evidence-header");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "evidence-summary-toggle");
        builder.AddAttribute(8, "aria-expanded", IsExpanded ? "true" : "false");
        // The click only invokes the parent's callback. Nothing changes visibly unless the parent
        // flips IsExpanded in response.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggle));
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "evidence-caret");
        builder.AddContent(12, IsExpanded ? "▾" : "▸");
        builder.CloseElement();
        // These whitespace runs reproduce the spacing between inline elements that the markup
        // would have had.
        builder.AddMarkupContent(13, "\r\n            ");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "evidence-summary-line");
        builder.AddContent(16, SummaryText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");
        builder.OpenElement(18, "span");
        // The same status string picks the badge class and is shown as the badge text.
        builder.AddAttribute(19, "class", EvidenceBadgeClass(Model.Status));
        builder.AddContent(20, Model.Status);
        builder.CloseElement();
        builder.CloseElement();

        if (IsExpanded)
        {
            if (!string.IsNullOrWhiteSpace(Model.Summary))
            {
                builder.OpenElement(21, "p");
                builder.AddContent(22, Model.Summary);
                builder.CloseElement();
            }

            if (Model.Details.Count > 0)
            {
                builder.OpenElement(23, "dl");
                builder.AddAttribute(24, "class", "review-evidence-meta");
                foreach (var detail in Model.Details)
                {
                    builder.OpenElement(25, "div");
                    builder.OpenElement(26, "dt");
                    builder.AddContent(27, detail.Label);
                    builder.CloseElement();
                    builder.OpenElement(28, "dd");
                    builder.AddContent(29, detail.Value);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Each snippet gets a header holding its label, its language and a wrap toggle. The
            // code div adds the wrap-lines class while the shared flag is set.
            foreach (var snippet in Model.Snippets)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "review-evidence-snippet");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "review-evidence-snippet-header");
                builder.OpenElement(34, "span");
                builder.AddContent(35, snippet.Label);
                builder.CloseElement();
                builder.AddMarkupContent(36, "\r\n                    ");
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "review-evidence-snippet-header-actions");
                builder.OpenElement(39, "span");
                builder.AddContent(40, snippet.Language);
                builder.CloseElement();
                builder.AddMarkupContent(41, "\r\n                        ");
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "class", "evidence-wrap-toggle");
                builder.AddAttribute(45, "aria-pressed", _wrapLines ? "true" : "false");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWrap));
                builder.AddContent(47, _wrapLines ? "Unwrap lines" : "Wrap lines");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(48, "\r\n                ");
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", _wrapLines ? "review-evidence-code wrap-lines" : "review-evidence-code");
                // A MarkupString is inserted as raw HTML, so each highlighter has to encode the
                // snippet text itself. The diff and plain paths do this with
                // WebUtility.HtmlEncode.
                builder.AddContent(51, HighlightSnippet(snippet));
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(Model.WhyThisMatters))
            {
                builder.OpenElement(52, "p");
                builder.AddAttribute(53, "class", "review-evidence-note");
                builder.AddContent(54, Model.WhyThisMatters);
                builder.CloseElement();
            }

            if (Model.Limitations.Count > 0)
            {
                builder.OpenElement(55, "ul");
                foreach (var limitation in Model.Limitations)
                {
                    builder.OpenElement(56, "li");
                    builder.AddContent(57, limitation);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void ToggleWrap()
    {
        _wrapLines = !_wrapLines;
    }

    /// <summary>
    /// Recomputed on every render from the model, passing null for the fourth argument.
    /// </summary>
    private string SummaryText =>
        ReviewEvidencePresentation.ComposeCollapsedSummary(
            Model.FilePath,
            Model.StartLine,
            Model.EndLine,
            null,
            Model.AttachedFromOnlyIncludedFile);

    /// <summary>
    /// Case-insensitive substring checks, with the first matching group winning. For example,
    /// "Exact match unavailable" contains "exact" and gets "deep" before the warning words are
    /// checked. A status that matches neither group gets "limited".
    /// </summary>
    private static string EvidenceBadgeClass(string evidenceStatus)
    {
        if (evidenceStatus.Contains("exact", StringComparison.OrdinalIgnoreCase) ||
            evidenceStatus.Contains("nearby", StringComparison.OrdinalIgnoreCase) ||
            evidenceStatus.Contains("file excerpt", StringComparison.OrdinalIgnoreCase))
        {
            return "comment-coverage-badge deep";
        }

        if (evidenceStatus.Contains("unavailable", StringComparison.OrdinalIgnoreCase) ||
            evidenceStatus.Contains("not attached", StringComparison.OrdinalIgnoreCase) ||
            evidenceStatus.Contains("unknown", StringComparison.OrdinalIgnoreCase))
        {
            return "comment-coverage-badge warning";
        }

        return "comment-coverage-badge limited";
    }

    /// <summary>
    /// The diff check runs before the ColorCode lookup, so "diff" always uses the line-class
    /// renderer. A language id that FindById does not know falls back to plain escaped text.
    /// </summary>
    private static MarkupString HighlightSnippet(EvidenceSnippetDisplay snippet)
    {
        var language = NormalizeLanguage(snippet.Language);
        if (language == "diff")
        {
            return HighlightDiffSnippet(snippet.Content);
        }

        var compiled = Languages.FindById(language);
        if (compiled is null)
        {
            return HighlightPlainSnippet(snippet.Content);
        }

        var html = SnippetFormatter.GetHtmlString(snippet.Content, compiled);
        return new MarkupString(html);
    }

    private static HtmlClassFormatter CreateSnippetFormatter()
    {
        // The formatter gets its own repository and compiler, both starting from empty
        // dictionaries. The language to use is passed in on each GetHtmlString call.
        var languageRepository = new LanguageRepository(new Dictionary<string, ILanguage>());
        var languages = new LanguageCompiler(new Dictionary<string, CompiledLanguage>(), new ReaderWriterLockSlim());
        var parser = new LanguageParser(languages, languageRepository);
        // HtmlClassFormatter emits CSS class names rather than inline colours, so the stylesheet
        // decides how tokens look.
        return new HtmlClassFormatter(StyleDictionary.DefaultDark, parser);
    }

    private static MarkupString HighlightDiffSnippet(string content)
    {
        // CRLF is folded first and lone CR second, so every line break splits exactly once:
        // "a\r\nb\rc" becomes ["a", "b", "c"]. A trailing newline yields a final empty line.
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var builder = new System.Text.StringBuilder();
        builder.Append("<pre class=\"code-diff\">");
        foreach (var line in lines)
        {
            var cssClass = CodeLineClass(line);
            builder.Append("<span class=\"code-line");
            if (!string.IsNullOrWhiteSpace(cssClass))
            {
                builder.Append(' ');
                builder.Append(cssClass);
            }

            builder.Append("\">");
            var encoded = WebUtility.HtmlEncode(line);
            // Empty lines get a single space so their span still contains text and the blank line
            // is kept.
            builder.Append(string.IsNullOrEmpty(encoded) ? " " : encoded);
            builder.Append("</span>");
        }

        builder.Append("</pre>");
        return new MarkupString(builder.ToString());
    }

    private static MarkupString HighlightPlainSnippet(string content)
    {
        return new MarkupString($"<pre>{WebUtility.HtmlEncode(content)}</pre>");
    }

    private static string NormalizeLanguage(string language)
    {
        // Trimming and lowercasing lets "  CS " become "cs", which then maps to "c#". Names not in
        // the table pass through lowercased.
        var normalized = language.Trim().ToLowerInvariant();
        return normalized switch
        {
            "csharp" or "cs" => "c#",
            "ts" => "typescript",
            "js" => "javascript",
            _ => normalized
        };
    }

    /// <summary>
    /// "+++" and "---" file headers are excluded from add and remove. For example, "+++ b/x" gets
    /// no extra class, while "--x" starts with "-" but not "---" and counts as removed. Any other
    /// line returns an empty string, leaving just "code-line".
    /// </summary>
    private static string CodeLineClass(string line)
    {
        if (line.StartsWith("@@", StringComparison.Ordinal))
        {
            return "code-line-hunk";
        }

        if (line.StartsWith("+", StringComparison.Ordinal) && !line.StartsWith("+++", StringComparison.Ordinal))
        {
            return "code-line-add";
        }

        if (line.StartsWith("-", StringComparison.Ordinal) && !line.StartsWith("---", StringComparison.Ordinal))
        {
            return "code-line-remove";
        }

        return string.Empty;
    }
}
