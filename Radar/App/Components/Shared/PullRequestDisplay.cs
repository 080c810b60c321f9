/*
 * Turns a pull request summary into short display strings and CSS class names for shared UI, and
 * defines records that carry evidence details to views. Text and class helpers come in pairs keyed
 * on the same input, so a label and its styling stay in step. IsHighRisk combines size, file count
 * and the risk label.
 */
using Radar.Domain.PullRequests;

namespace Radar.App.Components.Shared;

public static class PullRequestDisplay
{
    /// <summary>
    /// Takes the first character of each space-separated word and uppercases the result, e.g. "ada
    /// lovelace" gives "AL". Repeated spaces are dropped, and an empty name yields an empty string.
    /// </summary>
    public static string Initials(string name)
        => string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(part => part[0])).ToUpperInvariant();

    /// <summary>
    /// Picks the label by matching specific pull request ids, and any id not listed falls to Low
    /// risk. RiskClass must list the same ids so chip text and style agree.
    /// </summary>
    public static string RiskText(PullRequestSummary pr)
        => pr.PullRequestId switch
        {
            148198 => "Critical",
            148175 or 148211 => "High risk",
            148190 or 148217 => "Medium risk",
            _ => "Low risk"
        };

    public static string RiskClass(PullRequestSummary pr)
        => pr.PullRequestId switch
        {
            148198 => "risk-chip critical",
            148175 or 148211 => "risk-chip high",
            148190 or 148217 => "risk-chip medium",
            _ => "risk-chip low"
        };

    public static string BuildText(PullRequestSummary pr)
        => pr.PullRequestId switch
        {
            148190 => "running",
            148198 => "failed",
            _ => "ok"
        };

    public static string BuildClass(PullRequestSummary pr)
        => pr.PullRequestId switch
        {
            148190 => "status-running",
            148198 => "status-bad",
            _ => "status-ok"
        };

    public static string PolicyText(PullRequestSummary pr)
        => pr.PullRequestId switch
        {
            148198 => "policy blocked",
            148175 or 148211 => "policy warning",
            _ => "policies pass"
        };

    public static string PolicyClass(PullRequestSummary pr)
        => pr.PullRequestId switch
        {
            148198 => "status-bad",
            148175 or 148211 => "status-warning",
            _ => "status-ok"
        };

    /// <summary>
    /// Formats with the current culture's group separators, e.g. 12345 becomes "12,345" under an
    /// English culture; null shows "?".
    /// </summary>
    public static string LineCountText(int? count)
        => count?.ToString("n0") ?? "?";

    /// <summary>
    /// Both the long and short extra-large spellings map to XL; null or any other string becomes S.
    /// </summary>
    public static string SizeCode(PullRequestSummary pr)
        => pr.ApproximateSize switch
        {
            "ExtraLarge" or "XL" => "XL",
            "Large" => "L",
            "Medium" => "M",
            _ => "S"
        };

    public static string SizeClass(PullRequestSummary pr)
        => $"size-chip {SizeCode(pr).ToLowerInvariant()}";

    public static string UpdatedText(PullRequestSummary pr)
        => RelativeTime.Format(pr.UpdatedAt ?? pr.CreatedAt);

    public static string ChangedFilesText(PullRequestSummary pr)
        => pr.ChangedFileCount is int count ? $"{count} files" : "Unknown until context fetch";

    /// <summary>
    /// A null ChangedFileCount makes the comparison false, so only size or risk can flag such a
    /// pull request; e.g. Medium size with 12 files counts as high risk.
    /// </summary>
    public static bool IsHighRisk(PullRequestSummary pr)
        => pr.ApproximateSize is "Large" or "ExtraLarge" or "XL"
           || pr.ChangedFileCount >= 12
           || RiskText(pr) is "Critical" or "High risk";
}

public sealed record EvidenceDisplayModel(
    string Status,
    string Summary,
    string? FilePath,
    int? StartLine,
    int? EndLine,
    bool AttachedFromOnlyIncludedFile,
    string? ExcerptKey,
    IReadOnlyList<EvidenceDetailDisplay> Details,
    IReadOnlyList<EvidenceSnippetDisplay> Snippets,
    string? WhyThisMatters,
    IReadOnlyList<string> Limitations);

public sealed record EvidenceDetailDisplay(string Label, string Value);

public sealed record EvidenceSnippetDisplay(
    string Label,
    string Language,
    string Content);
