/*
 * Verifies a review's findings with a model call against the pull request context and options,
 * taking a caller-supplied collection for generation messages.
 */
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IFindingVerificationService
{
    Task<ReviewResult> VerifyFindingsAsync(
        ReviewResult review,
        PullRequestReviewContext context,
        ReviewModelClientCall call,
        FindingVerificationOptions options,
        ICollection<ReviewGenerationMessage> messages,
        CancellationToken cancellationToken);
}
