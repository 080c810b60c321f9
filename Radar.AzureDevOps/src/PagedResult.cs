/*
 * Items paired with refresh warnings; Error defaults to null.
 */
using Radar.Domain.PullRequests;

namespace Radar.AzureDevOps;

public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    IReadOnlyList<PullRequestRefreshWarning> Warnings,
    PullRequestRefreshError? Error = null);
