/*
 * Positional record holding one iteration's id, texts, optional creation time and commit ids.
 */
namespace Radar.Domain.PullRequests;

public sealed record PullRequestIterationSummary(
    int Id,
    string Description,
    string Reason,
    DateTimeOffset? CreatedDate,
    string SourceRefCommitId,
    string TargetRefCommitId,
    IReadOnlyList<string> CommitIds);
