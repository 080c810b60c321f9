using Radar.Domain.PullRequests;

namespace Radar.Application.Reviews;

public static partial class ReviewDisplayFormat
{
    /// <summary>"#42" for GitHub, "PR 148217" elsewhere.</summary>
    public static string PullRequestIdLabel(PullRequestProviderSource source, int pullRequestId)
        => source == PullRequestProviderSource.GitHub ? $"#{pullRequestId}" : $"PR {pullRequestId}";
}
