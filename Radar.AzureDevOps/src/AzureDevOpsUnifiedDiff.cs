/*
 * Builds a unified diff (three lines of context) from the base and head text of one file, since
 * the REST service hands out whole file versions rather than patches. The common head and tail
 * are skipped before the line-by-line comparison; a middle part too large to compare gives null.
 */
using System.Text;

namespace Radar.AzureDevOps;

internal static class AzureDevOpsUnifiedDiff
{
    private const int ContextLines = 3;
    private const long MaxComparedCells = 4_000_000;

    public static string? Create(string? oldPath, string newPath, string oldText, string newText)
    {
        var a = Lines(oldText);
        var b = Lines(newText);
        var prefix = 0;
        while (prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix]) prefix++;
        var suffix = 0;
        while (suffix < a.Length - prefix && suffix < b.Length - prefix && a[^(suffix + 1)] == b[^(suffix + 1)]) suffix++;
        int n = a.Length - prefix - suffix, m = b.Length - prefix - suffix;
        if ((long)n * m > MaxComparedCells) return null;

        // lcs[i, j] is the longest common run of lines after the i-th old and j-th new middle line.
        var lcs = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                lcs[i, j] = a[prefix + i] == b[prefix + j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var ops = new List<(char Kind, int OldIndex, int NewIndex)>();
        for (var k = 0; k < prefix; k++) ops.Add((' ', k, k));
        for (int i = 0, j = 0; i < n || j < m;)
        {
            if (i < n && j < m && a[prefix + i] == b[prefix + j]) { ops.Add((' ', prefix + i, prefix + j)); i++; j++; }
            else if (i < n && (j == m || lcs[i + 1, j] >= lcs[i, j + 1])) { ops.Add(('-', prefix + i, prefix + j)); i++; }
            else { ops.Add(('+', prefix + i, prefix + j)); j++; }
        }
        for (var k = 0; k < suffix; k++) ops.Add((' ', a.Length - suffix + k, b.Length - suffix + k));

        var changed = Enumerable.Range(0, ops.Count).Where(index => ops[index].Kind != ' ').ToList();
        var builder = new StringBuilder();
        builder.Append(oldPath is null ? "--- /dev/null" : "--- a/" + oldPath.TrimStart('/')).Append('\n');
        builder.Append("+++ b/").Append(newPath.TrimStart('/')).Append('\n');
        for (var c = 0; c < changed.Count;)
        {
            var last = c;
            while (last + 1 < changed.Count && changed[last + 1] - changed[last] <= 2 * ContextLines + 1) last++;
            var start = Math.Max(0, changed[c] - ContextLines);
            var end = Math.Min(ops.Count, changed[last] + ContextLines + 1);
            var hunk = ops.GetRange(start, end - start);
            var oldCount = hunk.Count(op => op.Kind != '+');
            var newCount = hunk.Count(op => op.Kind != '-');
            var oldStart = hunk[0].OldIndex + (oldCount == 0 ? 0 : 1);
            var newStart = hunk[0].NewIndex + (newCount == 0 ? 0 : 1);
            builder.Append($"@@ -{oldStart},{oldCount} +{newStart},{newCount} @@\n");
            foreach (var op in hunk) builder.Append(op.Kind).Append(op.Kind == '+' ? b[op.NewIndex] : a[op.OldIndex]).Append('\n');
            c = last + 1;
        }

        return builder.ToString();
    }

    private static string[] Lines(string text)
    {
        if (text.Length == 0) return [];
        var lines = text.Replace("\r\n", "\n").Split('\n');
        return lines[^1].Length == 0 ? lines[..^1] : lines;
    }
}
