/*
 * Builds the shared Markdown fragments by appending lines to a caller's StringBuilder, so the
 * caller decides their order and the headings around them. Free text goes through Inline so that
 * it stays on one line. Fenced content is changed only as far as needed to keep the pack's own
 * section headings readable.
 */
using System.Globalization;
using System.Text;
using Radar.Domain.PullRequests;

namespace Radar.Application.Reviews;

/// <summary>
/// The Markdown pieces the review pack and the author-opinion pack write alike: the pull request
/// header, lists, fenced blocks, the excluded files and one-line text.
/// </summary>
internal static class ReviewMarkdownText
{
    /// <summary>
    /// Writes an H1 title line and then bullet lines. The branches line shows when either branch is
    /// set, so one side may render as empty backticks. The author and link lines are skipped when
    /// they are blank.
    /// </summary>
    public static void AppendHeader(StringBuilder md, string heading, PullRequestDetails details, string? author)
    {
        md.AppendLine($"# {heading}: {ReviewDisplayFormat.PullRequestIdLabel(details.Ref.Source, details.Ref.PullRequestId)} · {Inline(details.Title)}");
        md.AppendLine();
        md.AppendLine($"- Repository: {details.Ref.RepositoryName}");
        if (!string.IsNullOrWhiteSpace(details.SourceBranch) || !string.IsNullOrWhiteSpace(details.TargetBranch))
        {
            md.AppendLine($"- Branches: `{details.SourceBranch}` → `{details.TargetBranch}`");
        }

        if (!string.IsNullOrWhiteSpace(author))
        {
            md.AppendLine($"- Author: {author}");
        }

        if (!string.IsNullOrWhiteSpace(details.WebUrl))
        {
            md.AppendLine($"- Link: {details.WebUrl}");
        }
    }

    public static void AppendList(StringBuilder md, IReadOnlyList<string> items)
    {
        // An empty list still prints "None." so the section is not bare, and the closing blank
        // line is written in every case.
        if (items.Count == 0)
        {
            md.AppendLine("None.");
        }

        foreach (var item in items)
        {
            md.AppendLine($"- {Inline(item)}");
        }

        md.AppendLine();
    }

    /// <summary>A fenced block; the fence is longer when the content holds one.</summary>
    public static void AppendFenced(StringBuilder md, string content, string? language)
    {
        // Four backticks are used when the content holds three, so an inner fence cannot close the
        // block early.
        var fence = content.Contains("```", StringComparison.Ordinal) ? "````" : "```";
        md.AppendLine($"{fence}{language}");
        // Line endings are normalised first, so "\r\n" text splits into the same lines as "\n"
        // text.
        foreach (var line in content.Replace("\r\n", "\n").Split('\n'))
        {
            // A "## " line would start a new section when the pack is read back.
            md.AppendLine(line.StartsWith("## ", StringComparison.Ordinal) || line.StartsWith("### ", StringComparison.Ordinal) ? " " + line : line);
        }

        md.AppendLine(fence);
    }

    public static void AppendExcludedFiles(StringBuilder md, IReadOnlyList<FileChangeContext> excludedFiles)
    {
        md.AppendLine("## Excluded Files");
        md.AppendLine();
        if (excludedFiles.Count == 0)
        {
            md.AppendLine("None.");
        }

        foreach (var file in excludedFiles)
        {
            // Uses the free-text detail first, then the reason's enum name, then "excluded".
            md.AppendLine($"- `{file.Path}` — {file.ExclusionDetail ?? file.ExclusionReason?.ToString() ?? "excluded"}");
        }

        md.AppendLine();
    }

    public static void AppendContextWarnings(StringBuilder md, IReadOnlyList<string> warnings)
    {
        foreach (var warning in warnings)
        {
            md.AppendLine($"- Context warning: {warning}");
        }
    }

    /// <summary>
    /// A null value gives "n/a", and a number gives its invariant-culture digits, e.g. 12 gives
    /// "12".
    /// </summary>
    public static string Count(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "n/a";

    /// <summary>
    /// Each line break becomes a space and the outer whitespace is trimmed, so "a\r\nb " becomes "a
    /// b". A null value gives an empty string.
    /// </summary>
    public static string Inline(string? text)
        => (text ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ').Trim();

    /// <summary>"NeedsAttentionBeforeReview" as "Needs attention before review".</summary>
    public static string Words(Enum value)
        => string.Concat(value.ToString().Select((ch, index) => index > 0 && char.IsUpper(ch) ? " " + char.ToLowerInvariant(ch) : ch.ToString()));
}
