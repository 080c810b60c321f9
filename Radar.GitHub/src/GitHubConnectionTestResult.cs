/*
 * Reports a connection test's outcome: success flag, repository count, optional error, warnings
 * and elapsed time.
 */
using Radar.Domain.PullRequests;

namespace Radar.GitHub;

public sealed record GitHubConnectionTestResult(
    bool Succeeded,
    int RepositoryCount,
    PullRequestRefreshError? Error,
    IReadOnlyList<string> Warnings,
    TimeSpan Elapsed);
