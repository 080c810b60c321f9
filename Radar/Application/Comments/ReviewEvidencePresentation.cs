using System.Security.Cryptography;
using System.Text;

namespace Radar.Application.Comments;

/// <summary>
/// Wording and identity of an evidence excerpt shown under a finding or question.
/// </summary>
public static class ReviewEvidencePresentation
{
    /// <summary>A stable key for one excerpt: its location plus a short hash of its text.</summary>
    public static string? ComputeExcerptIdentity(string? filePath, int? startLine, int? endLine, string content)
    {
        if (string.IsNullOrWhiteSpace(filePath) && string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty)))[..12].ToLowerInvariant();
        return $"{filePath}:{startLine}-{endLine}:{hash}";
    }

    /// <summary>The one-line summary of a collapsed evidence panel, e.g. "Evidence: src/App.cs lines 10-14".</summary>
    public static string ComposeCollapsedSummary(string? filePath, int? startLine, int? endLine, string? excerptLabel, bool attachedFromOnlyIncludedFile)
    {
        var summary = new StringBuilder(string.IsNullOrWhiteSpace(excerptLabel) ? "Evidence" : excerptLabel);
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            summary.Append(": ").Append(filePath);
            if (startLine is { } start)
            {
                summary.Append(endLine is { } end && end != start ? $" lines {start}-{end}" : $" line {start}");
            }
        }

        if (attachedFromOnlyIncludedFile)
        {
            summary.Append(" (attached from the only file included in the review)");
        }

        return summary.ToString();
    }
}
