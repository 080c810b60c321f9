using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

public static partial class ReviewDisplayFormat
{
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
