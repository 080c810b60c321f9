/*
 * Builds a review prompt from pull request context, a profile and prompt options.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewPromptBuilder
{
    ReviewPromptBuildResult Build(
        PullRequestReviewContext context,
        ReviewProfile profile,
        ReviewPromptOptions options);
}
