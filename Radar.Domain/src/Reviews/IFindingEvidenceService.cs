/*
 * Attaches evidence to a review's findings using the pull request context, returning a review
 * result.
 */
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IFindingEvidenceService
{
    Task<ReviewResult> AttachEvidenceAsync(
        ReviewResult review,
        PullRequestReviewContext context,
        FindingEvidenceOptions options,
        CancellationToken cancellationToken);
}
