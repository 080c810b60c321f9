/*
 * Immutable record describing one commit, keeping both its full and short identifiers.
 */
namespace Radar.Domain.PullRequests;

public sealed record CommitSummary(
    string CommitId,
    string ShortCommitId,
    string? Comment,
    string? AuthorName,
    DateTimeOffset? AuthorDate,
    string? Url);
