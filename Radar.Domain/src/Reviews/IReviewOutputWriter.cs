/*
 * Writes rendered review markdown to an output file using context, run and profile.
 */
using Radar.Domain.PullRequests;

namespace Radar.Domain.Reviews;

public interface IReviewOutputWriter
{
    Task<ReviewOutputFile> WriteAsync(
        string markdown,
        PullRequestReviewContext context,
        ReviewRun run,
        ReviewProfile profile,
        CancellationToken cancellationToken);
}
