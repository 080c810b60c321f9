/*
 * Summarises the files of one review chunk with a model call under a review profile, returning a
 * list of file summaries.
 */
using Radar.Domain.GenAI;

namespace Radar.Domain.Reviews;

public interface IFileSummaryService
{
    Task<IReadOnlyList<ReviewFileSummary>> SummariseChunkAsync(
        ReviewChunk chunk,
        ReviewProfile profile,
        ReviewModelClientCall call,
        CancellationToken cancellationToken);
}
