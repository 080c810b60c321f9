/*
 * Renders a review result to markdown, optionally including prompt metadata.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewMarkdownRenderer
{
    string Render(
        ReviewResult result,
        PullRequestReviewContext context,
        ReviewRun run,
        bool includePromptMetadata);
}
