/*
 * Builds a pull request's review context asynchronously within the given context limits.
 */
namespace Radar.Domain.PullRequests;

public interface IPullRequestReviewContextBuilder
{
    Task<ReviewContextBuildResult> BuildAsync(
        PullRequestRef pullRequest,
        ReviewContextLimits limits,
        CancellationToken cancellationToken);
}
