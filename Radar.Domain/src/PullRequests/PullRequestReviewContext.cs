/*
 * Positional record bundling pull request details, commits, iterations, optional selected and
 * compare-to iteration ids, separate included and excluded file lists, metrics, warnings and
 * collection time.
 */
namespace Radar.Domain.PullRequests;

public sealed record PullRequestReviewContext(
    PullRequestDetails Details,
    IReadOnlyList<CommitSummary> Commits,
    IReadOnlyList<PullRequestIterationSummary> Iterations,
    int? SelectedIterationId,
    int? CompareToIterationId,
    IReadOnlyList<FileChangeContext> IncludedFiles,
    IReadOnlyList<FileChangeContext> ExcludedFiles,
    ReviewContextMetrics Metrics,
    IReadOnlyList<ContextWarning> Warnings,
    DateTimeOffset CollectedAt);
