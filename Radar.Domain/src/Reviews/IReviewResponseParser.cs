/*
 * Parses a model response into a review result using context, profile and metadata, with a
 * caller-supplied collection for generation messages.
 */
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewResponseParser
{
    ReviewResult Parse(
        ReviewModelResponse response,
        PullRequestReviewContext context,
        ReviewProfile profile,
        ReviewModelMetadata modelMetadata,
        ReviewPromptMetadata promptMetadata,
        ICollection<ReviewGenerationMessage> messages);
}
