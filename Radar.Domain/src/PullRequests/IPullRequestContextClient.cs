/*
 * Reads a pull request's context from one provider source: details, commits, iterations, an
 * iteration's raw file changes, and a file's content, each keyed by the same pull request
 * reference.
 */
namespace Radar.Domain.PullRequests;

public interface IPullRequestContextClient
{
    PullRequestProviderSource Source { get; }

    Task<PullRequestDetails> GetPullRequestDetailsAsync(
        PullRequestRef pullRequest,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<CommitSummary>> GetPullRequestCommitsAsync(
        PullRequestRef pullRequest,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<PullRequestIterationSummary>> GetPullRequestIterationsAsync(
        PullRequestRef pullRequest,
        CancellationToken cancellationToken);

    /// <summary>
    /// compareToIterationId is optional; null means no comparison iteration is given.
    /// </summary>
    Task<IReadOnlyList<RawFileChange>> GetPullRequestIterationChangesAsync(
        PullRequestRef pullRequest,
        int iterationId,
        int? compareToIterationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a RawFileChange, the same type GetPullRequestIterationChangesAsync returns, and
    /// reports through a fetch result rather than raw content.
    /// </summary>
    Task<FileContentFetchResult> TryGetFileContentAsync(
        PullRequestRef pullRequest,
        RawFileChange change,
        CancellationToken cancellationToken);
}
