/*
 * Merges file summaries and deep reviews into one review result with a model call, carrying
 * multi-pass, model and prompt metadata and a caller-supplied collection for generation messages.
 */
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewConsolidationService
{
    Task<ReviewResult> ConsolidateAsync(
        PullRequestReviewContext context,
        ReviewProfile profile,
        ReviewModelClientCall call,
        IReadOnlyList<ReviewFileSummary> summaries,
        IReadOnlyList<ReviewResult> deepReviews,
        MultiPassReviewMetadata metadata,
        ReviewModelMetadata modelMetadata,
        ReviewPromptMetadata promptMetadata,
        ICollection<ReviewGenerationMessage> messages,
        CancellationToken cancellationToken);
}
