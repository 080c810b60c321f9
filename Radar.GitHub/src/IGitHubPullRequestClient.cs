/*
 * Declares the asynchronous GitHub operations the app depends on: testing a connection, listing
 * repositories, paging open pull requests, fetching one pull request's reviews and reading the
 * signed-in user, which may be null. Each call takes connection settings or a query, plus a
 * cancellation token.
 */
namespace Radar.GitHub;

public interface IGitHubPullRequestClient
{
    Task<GitHubConnectionTestResult> TestConnectionAsync(GitHubConnectionSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<GitHubRepository>> GetRepositoriesAsync(GitHubConnectionSettings settings, CancellationToken cancellationToken);

    Task<GitHubPagedResult<GitHubPullRequest>> GetOpenPullRequestsAsync(GitHubPullRequestQuery query, CancellationToken cancellationToken);

    Task<IReadOnlyList<GitHubReview>> GetReviewsAsync(
        GitHubConnectionSettings settings,
        string owner,
        string repository,
        int number,
        CancellationToken cancellationToken);

    Task<GitHubUser?> GetAuthenticatedUserAsync(GitHubConnectionSettings settings, CancellationToken cancellationToken);
}
