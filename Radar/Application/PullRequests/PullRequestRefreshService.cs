/*
 * Refreshes open pull requests from every registered source provider and merges their results:
 * the pull requests and warnings of all providers, and one error built from the providers that
 * failed (named by provider when more than one ran). A provider that throws counts as failed and
 * the others still list. Source is the single source of the listed pull requests, Mixed for more
 * than one, or None.
 */
using Microsoft.Extensions.Logging;
using Radar.Domain.PullRequests;

namespace Radar.Application.PullRequests;

public sealed class PullRequestRefreshService : IPullRequestRefreshService
{
    private readonly IEnumerable<ISourceControlPullRequestRefreshProvider> _providers;
    private readonly ILogger<PullRequestRefreshService> _logger;

    public PullRequestRefreshService(IEnumerable<ISourceControlPullRequestRefreshProvider> providers, ILogger<PullRequestRefreshService> logger)
    {
        _providers = providers;
        _logger = logger;
    }

    public async Task<PullRequestRefreshResult> RefreshAsync(PullRequestQuery query, CancellationToken cancellationToken = default)
    {
        var providers = _providers
            .Where(provider => query.Source is null or PullRequestProviderSource.Mixed or PullRequestProviderSource.None || provider.Source == query.Source)
            .ToList();
        var results = await Task.WhenAll(providers.Select(provider => RefreshOneAsync(provider, query, cancellationToken)));

        var pullRequests = results.SelectMany(result => result.Result.PullRequests).ToList();
        var warnings = results.SelectMany(result => result.Result.Warnings).ToList();
        var errors = results
            .Where(result => result.Result.Error is not null)
            .Select(result => providers.Count > 1
                ? result.Result.Error! with { UserMessage = $"{result.Provider.ProviderName}: {result.Result.Error!.UserMessage}" }
                : result.Result.Error!)
            .ToList();
        var error = errors.Count switch
        {
            0 => null,
            1 => errors[0],
            _ => new PullRequestRefreshError(
                errors[0].Code,
                string.Join(" ", errors.Select(e => e.UserMessage)),
                string.Join(Environment.NewLine, errors.Select(e => e.TechnicalMessage).OfType<string>()),
                errors.Any(e => e.IsAuthenticationError),
                errors.Any(e => e.IsPermissionError),
                errors.Any(e => e.CanRetry))
        };
        var sources = pullRequests.Select(pr => pr.Source).Distinct().ToList();
        var source = sources.Count switch
        {
            0 => PullRequestProviderSource.None,
            1 => sources[0],
            _ => PullRequestProviderSource.Mixed
        };
        return new PullRequestRefreshResult(pullRequests, warnings, error, source);
    }

    private async Task<(ISourceControlPullRequestRefreshProvider Provider, PullRequestRefreshResult Result)> RefreshOneAsync(
        ISourceControlPullRequestRefreshProvider provider, PullRequestQuery query, CancellationToken cancellationToken)
    {
        try
        {
            return (provider, await provider.RefreshAsync(query, cancellationToken));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Pull request refresh from {Provider} failed.", provider.ProviderName);
            return (provider, new PullRequestRefreshResult([], [], new PullRequestRefreshError("refresh_failed", $"Could not refresh pull requests: {ex.Message}", ex.ToString()), provider.Source));
        }
    }
}
