/*
 * Collects open pull requests from every enabled GitHub source provider in the settings. Each
 * provider is checked with ValidateSettings before any call; a failing check or call becomes the
 * result's error while the other providers still count, and a repository GitHub refuses comes
 * back as a warning. The caller's own vote is read from the pull request's reviews and kept in the
 * shared vote cache until the pull request changes. No GitHub provider gives an empty result.
 */
using Microsoft.Extensions.Logging;
using Radar.Domain.PullRequests;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;

namespace Radar.GitHub;

public sealed class GitHubPullRequestRefreshService : ISourceControlPullRequestRefreshProvider
{
    private readonly IGitHubPullRequestClient _client;
    private readonly GitHubMyVoteCache _voteCache;
    private readonly ISettingsService _settingsService;
    private readonly ISecretStore _secretStore;
    private readonly ILogger<GitHubPullRequestRefreshService> _logger;

    public GitHubPullRequestRefreshService(
        IGitHubPullRequestClient client,
        GitHubMyVoteCache voteCache,
        ISettingsService settingsService,
        ISecretStore secretStore,
        ILogger<GitHubPullRequestRefreshService> logger)
    {
        _client = client;
        _voteCache = voteCache;
        _settingsService = settingsService;
        _secretStore = secretStore;
        _logger = logger;
    }

    /// <summary>
    /// Tags every result this service returns, including the early empty one for a query aimed at
    /// another source.
    /// </summary>
    public PullRequestProviderSource Source => PullRequestProviderSource.GitHub;

    public string ProviderName => "GitHub";

    public async Task<PullRequestRefreshResult> RefreshAsync(PullRequestQuery query, CancellationToken cancellationToken)
    {
        var pullRequests = new List<PullRequestSummary>();
        var warnings = new List<PullRequestRefreshWarning>();
        PullRequestRefreshError? error = null;
        // A query pinned to another source gets an empty result at once, before settings are
        // loaded, while a query with no source falls through and is answered here as well.
        if (query.Source is { } source && source != PullRequestProviderSource.GitHub)
        {
            return new PullRequestRefreshResult(pullRequests, warnings, error, Source);
        }

        var settings = await _settingsService.LoadAsync(cancellationToken);
        // Keeps enabled GitHub providers and, when the query names a provider, only one whose name
        // matches ignoring case, so "work" matches "Work". Missing source-control settings give an
        // empty list, and the loop then does nothing.
        var providers = settings.SourceControl?.Providers
            .Where(provider => provider.Type == SourceControlProviderType.GitHub && provider.IsEnabled)
            .Where(provider => string.IsNullOrWhiteSpace(query.SourceProviderName)
                               || string.Equals(provider.Name, query.SourceProviderName, StringComparison.OrdinalIgnoreCase))
            .ToList() ?? [];

        foreach (var provider in providers)
        {
            // The token is looked up under a key built from the provider's name, so each provider
            // has its own token.
            var token = await _secretStore.GetSecretAsync(SecretKeys.SourceControlToken(provider.Name), cancellationToken);
            if (GitHubNormalization.ValidateSettings(provider, token) is { } validationError)
            {
                // Only the first error across all providers is reported; later ones are dropped,
                // but the loop still moves on to the next provider.
                error ??= validationError;
                continue;
            }

            var connection = GitHubNormalization.ToConnection(provider, token!);
            try
            {
                // A null user or login is not an error: the pull requests are still listed, only
                // without the caller's vote.
                var login = (await _client.GetAuthenticatedUserAsync(connection, cancellationToken))?.Login;
                // Repositories with a blank name are skipped, and the rest go to the client in one
                // query together with the connection's default target branches.
                var repositories = connection.Repositories
                    .Where(repository => !string.IsNullOrWhiteSpace(repository.Name))
                    .Select(repository => ToRepository(connection, repository))
                    .ToList();
                var page = await _client.GetOpenPullRequestsAsync(
                    new GitHubPullRequestQuery(connection, repositories, connection.DefaultTargetBranches), cancellationToken);
                warnings.AddRange(page.Warnings);
                // A page error is recorded like a thrown one, yet the page's items and warnings
                // are still kept.
                error ??= page.Error;

                // Votes are fetched one pull request at a time, so every cache miss costs one
                // reviews call.
                foreach (var pullRequest in page.Items)
                {
                    var myVote = await GetMyVoteAsync(connection, pullRequest, login, warnings, cancellationToken);
                    pullRequests.Add(ToSummary(connection, pullRequest, myVote));
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && GitHubNormalization.MapException(ex) is { } mapped)
            {
                _logger.LogWarning(ex, "GitHub refresh for provider {Provider} failed with {Code}.", provider.Name, mapped.Code);
                error ??= mapped;
            }
        }

        // Pull requests from all providers are merged and sorted newest first by creation time.
        return new PullRequestRefreshResult(
            pullRequests.OrderByDescending(pr => pr.CreatedAt).ToList(), warnings, error, Source);
    }

    private async Task<MyReviewVote?> GetMyVoteAsync(
        GitHubConnectionSettings connection,
        GitHubPullRequest pullRequest,
        string? login,
        List<PullRequestRefreshWarning> warnings,
        CancellationToken cancellationToken)
    {
        // Without a login there is no reviewer to match, so no reviews are fetched and nothing is
        // cached.
        if (string.IsNullOrWhiteSpace(login))
        {
            return null;
        }

        var fullName = GitHubNormalization.RepositoryFullName(pullRequest.RepositoryOwner, pullRequest.RepositoryName);
        // The key joins the API base URL, the login, the repository full name and the number. The
        // same pull request seen through two servers or two accounts therefore gets separate cache
        // entries.
        var key = $"{connection.ApiBaseUrl}|{login}|{fullName}#{pullRequest.Number}";
        // TryGet is given the pull request's UpdatedAt, and that value is what makes a changed
        // pull request miss the cache.
        if (_voteCache.TryGet(key, pullRequest.UpdatedAt, out var cached))
        {
            return cached;
        }

        try
        {
            var reviews = await _client.GetReviewsAsync(
                connection, pullRequest.RepositoryOwner, pullRequest.RepositoryName, pullRequest.Number, cancellationToken);
            // Resolve picks the caller's vote out of all the pull request's reviews by matching
            // the login.
            var vote = GitHubReviewVotes.Resolve(reviews, login);
            _voteCache.Set(key, pullRequest.UpdatedAt, vote);
            return vote;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && GitHubNormalization.MapException(ex) is { } mapped)
        {
            // The vote is only extra detail, so the pull request is still listed without it.
            warnings.Add(new PullRequestRefreshWarning(mapped.Code, mapped.UserMessage, fullName));
            return null;
        }
    }

    /// <summary>
    /// A repository entry without its own owner falls back to the connection's owner, and a missing
    /// Id falls back to the full name. For example, a blank owner, connection owner "team" and name
    /// "api" give owner "team" and Id RepositoryFullName("team", "api").
    /// </summary>
    private static GitHubRepository ToRepository(GitHubConnectionSettings connection, SourceRepositorySettings repository)
    {
        var owner = string.IsNullOrWhiteSpace(repository.Owner) ? connection.Owner : repository.Owner;
        var fullName = GitHubNormalization.RepositoryFullName(owner, repository.Name);
        return new GitHubRepository(owner, repository.Name, repository.Id ?? fullName, string.Empty, string.Empty);
    }

    /// <summary>
    /// Fills gaps with display defaults. A missing title becomes "(untitled)", and the author shows
    /// the name, then the login, then "Unknown author". Branches and the URL become empty strings,
    /// and a missing state reads "open".
    /// </summary>
    private static PullRequestSummary ToSummary(GitHubConnectionSettings connection, GitHubPullRequest pr, MyReviewVote? myVote) => new(
        pr.RepositoryOwner,
        string.Empty,
        pr.RepositoryId,
        pr.RepositoryName,
        pr.Number,
        pr.Title ?? "(untitled)",
        pr.User?.Name ?? pr.User?.Login ?? "Unknown author",
        pr.User?.Login ?? string.Empty,
        pr.Head?.Ref ?? string.Empty,
        pr.Base?.Ref ?? string.Empty,
        pr.CreatedAt,
        pr.UpdatedAt,
        pr.RequestedReviewers.Select(GitHubPullRequestClient.ToReviewerSummary).ToList(),
        pr.ChangedFileCount,
        SizeFromChangedFiles(pr.ChangedFileCount),
        pr.State ?? "open",
        pr.HtmlUrl ?? string.Empty,
        PullRequestProviderSource.GitHub,
        pr.Body,
        pr.Additions,
        pr.Deletions,
        connection.ProviderName,
        pr.RepositoryOwner,
        pr.NodeId,
        null,
        pr.Head?.Sha,
        pr.Draft,
        myVote);

    // Same buckets as the Azure DevOps summaries: up to 5 files Small, up to 15 Medium, else Large.
    private static string SizeFromChangedFiles(int? changedFileCount) =>
        changedFileCount switch { null => "Unknown", <= 5 => "Small", <= 15 => "Medium", _ => "Large" };
}
