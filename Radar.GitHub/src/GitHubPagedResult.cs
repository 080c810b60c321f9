/*
 * Bundles items of type T with warnings and an optional error that defaults to null.
 */
using Radar.Domain.PullRequests;

namespace Radar.GitHub;

public sealed record GitHubPagedResult<T>(
    IReadOnlyList<T> Items,
    IReadOnlyList<PullRequestRefreshWarning> Warnings,
    PullRequestRefreshError? Error = null);
