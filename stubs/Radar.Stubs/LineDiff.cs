/*
 * Stands in for the diff engine behind GitHub's pull request "files" API: a line diff of two
 * small texts (longest common subsequence), printed as unified-diff hunks with three lines of
 * context, plus the added and removed line counts.
 */
using System.Text;

namespace Radar.Stubs;

public sealed record LineDiffResult(string Patch, int Additions, int Deletions);

public static class LineDiff
{
    private const int Context = 3;

    private readonly record struct Op(char Kind, string Text, int OldLine, int NewLine);

    public static LineDiffResult Unified(string? oldText, string? newText)
    {
        var ops = Operations(SplitLines(oldText), SplitLines(newText));
        var changed = Enumerable.Range(0, ops.Count).Where(i => ops[i].Kind != ' ').ToList();
        var patch = new StringBuilder();
        var start = 0;
        while (start < changed.Count)
        {
            // A hunk keeps absorbing changes while the gap of unchanged lines is small enough
            // for the two context windows to touch.
            var end = start;
            while (end + 1 < changed.Count && changed[end + 1] - changed[end] <= 2 * Context) end++;
            AppendHunk(patch, ops, Math.Max(0, changed[start] - Context), Math.Min(ops.Count, changed[end] + Context + 1));
            start = end + 1;
        }

        return new LineDiffResult(patch.ToString().TrimEnd('\n'), ops.Count(op => op.Kind == '+'), ops.Count(op => op.Kind == '-'));
    }

    private static void AppendHunk(StringBuilder patch, List<Op> ops, int from, int to)
    {
        var slice = ops.GetRange(from, to - from);
        var oldCount = slice.Count(op => op.Kind != '+');
        var newCount = slice.Count(op => op.Kind != '-');
        // An empty side is written as the line before the hunk (0 at the top of the file).
        var oldStart = oldCount == 0 ? slice[0].OldLine - 1 : slice.First(op => op.Kind != '+').OldLine;
        var newStart = newCount == 0 ? slice[0].NewLine - 1 : slice.First(op => op.Kind != '-').NewLine;
        patch.Append("@@ -").Append(Range(oldStart, oldCount)).Append(" +").Append(Range(newStart, newCount)).Append(" @@\n");
        foreach (var op in slice) patch.Append(op.Kind).Append(op.Text).Append('\n');

        static string Range(int startLine, int count) => count == 1 ? startLine.ToString() : $"{startLine},{count}";
    }

    private static List<Op> Operations(string[] a, string[] b)
    {
        // lcs[i, j] = length of the longest common subsequence of a[i..] and b[j..].
        var lcs = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var ops = new List<Op>();
        int x = 0, y = 0;
        while (x < a.Length || y < b.Length)
        {
            // Removals come before additions, as git prints them. OldLine/NewLine hold the 1-based position the op has (or would have) on each side.
            if (x < a.Length && y < b.Length && a[x] == b[y]) { ops.Add(new Op(' ', a[x], x + 1, y + 1)); x++; y++; }
            else if (x < a.Length && (y == b.Length || lcs[x + 1, y] >= lcs[x, y + 1])) { ops.Add(new Op('-', a[x], x + 1, y + 1)); x++; }
            else { ops.Add(new Op('+', b[y], x + 1, y + 1)); y++; }
        }

        return ops;
    }

    private static string[] SplitLines(string? text) =>
        string.IsNullOrEmpty(text) ? [] : text.TrimEnd('\n').Split('\n');
}
