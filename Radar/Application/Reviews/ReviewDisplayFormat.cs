/*
 * Maps durations, pull request identifiers, execution modes and evidence sources to short display
 * strings. Numbers use the invariant culture, so the decimal separator is '.' on every machine.
 * Enum values with no explicit arm fall to the switch default, "Single pass" or "None". Latency
 * under a second is rounded to whole milliseconds, so 999.6 ms shows as "1000 ms", and a negative
 * duration shows as "0 ms".
 */
using System.Globalization;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Display labels shared by the pages.
/// </summary>
public static class ReviewDisplayFormat
{
    /// <summary>"850 ms" under a second, otherwise "1.2 s".</summary>
    public static string LatencyLabel(TimeSpan duration)
        => duration.TotalSeconds < 1
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Max(0, duration.TotalMilliseconds):0} ms")
            : string.Create(CultureInfo.InvariantCulture, $"{duration.TotalSeconds:0.0} s");

    /// <summary>"#42" for GitHub, "PR 148217" elsewhere.</summary>
    public static string PullRequestIdLabel(PullRequestProviderSource source, int pullRequestId)
        => source == PullRequestProviderSource.GitHub ? $"#{pullRequestId}" : $"PR {pullRequestId}";

    /// <summary>
    /// Takes source and number from the reference, so GitHub pull request 42 shows as "#42".
    /// </summary>
    public static string PullRequestIdLabel(PullRequestRef pullRequest)
        => PullRequestIdLabel(pullRequest.Source, pullRequest.PullRequestId);

    /// <summary>"Single pass" or "Multi-pass".</summary>
    public static string ExecutionModeLabel(ReviewExecutionMode mode) => mode switch
    {
        ReviewExecutionMode.MultiPass => "Multi-pass",
        _ => "Single pass"
    };

    /// <summary>Where an evidence excerpt came from, in words.</summary>
    public static string EvidenceSourceLabel(ReviewEvidenceSource source) => source switch
    {
        ReviewEvidenceSource.Stage3Diff => "PR diff",
        ReviewEvidenceSource.Stage3CurrentContent => "Current file content",
        ReviewEvidenceSource.Stage7FileSummary => "File summary",
        ReviewEvidenceSource.ModelReportedHunk => "Hunk named by the model",
        ReviewEvidenceSource.Metadata => "PR metadata",
        _ => "None"
    };
}
