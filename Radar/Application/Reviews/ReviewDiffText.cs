/*
 * Builds unified-diff text for one changed file and parses such text back into hunks. Added and
 * context lines in those hunks carry new-side line numbers. Format normalizes paths and line
 * endings and picks a shape by content mode. ReadHunks keeps only lines starting with '-', '+' or
 * a space after a hunk header. It therefore ignores file headers, text before the first hunk and
 * the truncation note Format may append.
 */
using System.Text;
using System.Text.RegularExpressions;
using Radar.Domain.PullRequests;

namespace Radar.Application.Reviews;

/// <summary>
/// Writes a file of the review context as a unified diff (<c>--- a/</c>, <c>+++ b/</c>, hunks) and reads
/// the hunks back with their new-side line numbers.
/// </summary>
internal static partial class ReviewDiffText
{
    public static string Format(FileChangeContext file)
    {
        var path = file.Path.TrimStart('/');
        var oldPath = string.IsNullOrWhiteSpace(file.OriginalPath) ? path : file.OriginalPath.TrimStart('/');
        // Only \r\n is normalized. Trailing newlines are dropped so the split below does not
        // produce an empty last line.
        var content = (file.ContentOrDiff ?? string.Empty).Replace("\r\n", "\n").TrimEnd('\n');
        var builder = new StringBuilder();
        switch (file.ContentMode)
        {
            // A diff that already starts with its own file header is passed through unchanged.
            case FileContentMode.Diff when content.StartsWith("--- ", StringComparison.Ordinal):
                builder.Append(content).Append('\n');
                break;
            case FileContentMode.Diff:
                builder.Append("--- a/").Append(oldPath).Append('\n');
                builder.Append("+++ b/").Append(path).Append('\n');
                builder.Append(content).Append('\n');
                break;
            case FileContentMode.CurrentContent:
                // The whole file becomes one all-added hunk. "a\nb" gives "@@ -0,0 +1,2 @@", "+a"
                // and "+b". Empty content gives "+1,0" with no lines.
                var lines = content.Length == 0 ? [] : content.Split('\n');
                builder.Append("--- a/").Append(oldPath).Append('\n');
                builder.Append("+++ b/").Append(path).Append('\n');
                builder.Append("@@ -0,0 +1,").Append(lines.Length).Append(" @@\n");
                foreach (var line in lines)
                {
                    builder.Append('+').Append(line).Append('\n');
                }

                break;
            // Deleted files get headers only, with no hunk. Any other mode writes nothing before
            // the truncation note.
            case FileContentMode.Deleted:
                builder.Append("--- a/").Append(oldPath).Append('\n');
                builder.Append("+++ /dev/null\n");
                break;
        }

        if (file.WasTruncated)
        {
            builder.Append("(content truncated: ").Append(file.TruncationReason ?? "size limit").Append(")\n");
        }

        return builder.ToString();
    }

    public static IReadOnlyList<DiffHunk> ReadHunks(string? diff)
    {
        var hunks = new List<DiffHunk>();
        if (string.IsNullOrEmpty(diff))
        {
            return hunks;
        }

        DiffHunk? current = null;
        var newLine = 0;
        foreach (var line in diff.Replace("\r\n", "\n").Split('\n'))
        {
            var header = HunkHeader().Match(line);
            if (header.Success)
            {
                // Group 3 is the new start and group 4 the new count. The count defaults to 1 when
                // omitted, as in "@@ -3 +5 @@".
                newLine = int.Parse(header.Groups[3].Value);
                var newCount = header.Groups[4].Success ? int.Parse(header.Groups[4].Value) : 1;
                current = new DiffHunk(line, newLine, newCount, []);
                hunks.Add(current);
                continue;
            }

            // File headers are skipped before the '-' test so "--- a/x" is not read as a removed
            // line. Lines before the first header have no hunk to join.
            if (current is null || line.StartsWith("--- ", StringComparison.Ordinal) || line.StartsWith("+++ ", StringComparison.Ordinal))
            {
                continue;
            }

            if (line.StartsWith('-'))
            {
                // Removed lines get no new-side number and do not advance the counter.
                current.Lines.Add(new DiffLine(line, null));
            }
            else if (line.StartsWith('+') || line.StartsWith(' '))
            {
                // For "@@ -10,3 +12,4 @@" followed by " a", "-b" and "+c", a gets 12, b gets null
                // and c gets 13. Empty lines and "\" lines match no branch and are dropped.
                current.Lines.Add(new DiffLine(line, newLine++));
            }
        }

        return hunks;
    }

    [GeneratedRegex(@"^@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@")]
    private static partial Regex HunkHeader();
}

internal sealed record DiffLine(string Text, int? NewLineNumber);

internal sealed record DiffHunk(string Header, int NewStart, int NewCount, List<DiffLine> Lines)
{
    /// <summary>
    /// Last new-side line, inclusive: start 12 with count 4 gives 15. A count of 0 is treated as 1,
    /// so "+5,0" gives 5.
    /// </summary>
    public int NewEnd => NewStart + Math.Max(NewCount, 1) - 1;
}
