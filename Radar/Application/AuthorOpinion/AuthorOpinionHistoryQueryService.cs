/*
 * Answers history-page queries over saved author opinions, working entirely in memory. It loads at
 * most AuthorOpinionLookup.MaxHistoryEntries recent entries from the store, keeps those that match
 * the filter's fields, and maps each one to a list item with its pack file's availability. It then
 * filters on availability if that was asked, sorts, and caps the count. An entry older than the
 * loaded window never appears, whatever the filter. The per-pull-request query skips filtering and
 * sorting, keeping the order the store returns.
 */
using Radar.Domain.AuthorOpinion;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Lists saved author opinions for the history page: filtered, sorted and with each pack file's availability.
/// </summary>
public sealed class AuthorOpinionHistoryQueryService : IAuthorOpinionHistoryQueryService
{
    private readonly IAuthorOpinionHistoryStore _historyStore;

    public AuthorOpinionHistoryQueryService(IAuthorOpinionHistoryStore historyStore)
    {
        _historyStore = historyStore;
    }

    public async Task<IReadOnlyList<AuthorOpinionHistoryListItem>> QueryAsync(AuthorOpinionHistoryFilter filter, CancellationToken cancellationToken)
    {
        // Filtering happens after this load, so the cap limits what can be searched, not only what
        // is shown.
        var entries = await _historyStore.LoadRecentAsync(AuthorOpinionLookup.MaxHistoryEntries, cancellationToken);
        // Matches runs before ToListItem, so file availability is worked out only for entries that
        // match.
        var items = entries.Where(entry => Matches(entry, filter)).Select(ToListItem);
        // A null value means no availability filter. True keeps only Available items, and false
        // keeps every other availability state.
        if (filter.FileAvailable is bool fileAvailable)
        {
            items = items.Where(item => (item.FileAvailability == ReviewFileAvailability.Available) == fileAvailable);
        }

        // Each "ThenNewest" sort breaks ties by newest start. Any unlisted sort value falls back
        // to newest first.
        var sorted = filter.Sort switch
        {
            AuthorOpinionHistorySort.OldestFirst => items.OrderBy(item => item.StartedAt),
            AuthorOpinionHistorySort.RepositoryThenNewest => items.OrderBy(item => item.RepositoryName, StringComparer.OrdinalIgnoreCase).ThenByDescending(item => item.StartedAt),
            AuthorOpinionHistorySort.PullRequestThenNewest => items.OrderBy(item => item.PullRequestId).ThenByDescending(item => item.StartedAt),
            AuthorOpinionHistorySort.ProviderThenNewest => items.OrderBy(item => item.ProviderName, StringComparer.OrdinalIgnoreCase).ThenByDescending(item => item.StartedAt),
            AuthorOpinionHistorySort.FocusThenNewest => items.OrderBy(item => item.Focus).ThenByDescending(item => item.StartedAt),
            AuthorOpinionHistorySort.ReadinessThenNewest => items.OrderBy(item => item.Readiness).ThenByDescending(item => item.StartedAt),
            _ => items.OrderByDescending(item => item.StartedAt)
        };
        // A zero or negative limit means 100. For example, a limit of 0 yields up to 100 items,
        // and a limit of 25 yields up to 25.
        return sorted.Take(filter.Limit <= 0 ? 100 : filter.Limit).ToArray();
    }

    public async Task<IReadOnlyList<AuthorOpinionHistoryListItem>> QueryForPullRequestAsync(PullRequestRef pullRequest, int count, CancellationToken cancellationToken)
    {
        var entries = await _historyStore.LoadForPullRequestAsync(pullRequest, count, cancellationToken);
        return entries.Select(ToListItem).ToArray();
    }

    /// <summary>
    /// A blank or null criterion is skipped, and every criterion that is set must hold. Text fields
    /// compare without regard to case, while the id, focus, readiness and status must be equal.
    /// </summary>
    private static bool Matches(AuthorOpinionHistoryEntry entry, AuthorOpinionHistoryFilter filter)
        => (string.IsNullOrWhiteSpace(filter.SearchText) || MatchesSearch(entry, filter.SearchText.Trim()))
            && (string.IsNullOrWhiteSpace(filter.ProviderName) || string.Equals(entry.ProviderName, filter.ProviderName, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.RepositoryName) || string.Equals(entry.RepositoryName, filter.RepositoryName, StringComparison.OrdinalIgnoreCase))
            && (filter.PullRequestId is null || entry.PullRequestId == filter.PullRequestId)
            && (string.IsNullOrWhiteSpace(filter.Model) || string.Equals(entry.Model, filter.Model, StringComparison.OrdinalIgnoreCase))
            && (filter.Focus is null || entry.Focus == filter.Focus)
            && (filter.Readiness is null || entry.Readiness == filter.Readiness)
            && (filter.Status is null || entry.Status == filter.Status);

    /// <summary>
    /// Only the id check strips leading '#' and '!'. It is a substring test, so "#42" matches pull
    /// requests 42 and 142, while the title check still looks for "#42" itself.
    /// </summary>
    private static bool MatchesSearch(AuthorOpinionHistoryEntry entry, string text)
        => entry.PullRequestTitle.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.RepositoryName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.ProviderName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Model.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.PullRequestId.ToString().Contains(text.TrimStart('#', '!'), StringComparison.Ordinal);

    /// <summary>
    /// A blank related review id becomes null and a null pack path becomes an empty string, so the
    /// list never carries a whitespace id or a null path.
    /// </summary>
    private static AuthorOpinionHistoryListItem ToListItem(AuthorOpinionHistoryEntry entry)
        => new(
            entry.OpinionId,
            string.IsNullOrWhiteSpace(entry.RelatedReviewRunId) ? null : entry.RelatedReviewRunId,
            entry.PullRequest.RepositoryId,
            entry.RepositoryName,
            entry.PullRequestId,
            entry.PullRequestTitle,
            entry.ProviderName,
            entry.Model,
            entry.CodeMayHaveLeftMachine,
            entry.Focus,
            entry.Depth,
            entry.Readiness,
            entry.RecommendationCounts,
            entry.Status,
            entry.StartedAt,
            entry.CompletedAt,
            entry.Duration,
            entry.IncludedFileCount,
            entry.ExcludedFileCount,
            entry.OutputFilePath ?? string.Empty,
            AuthorOpinionLookup.FileAvailability(entry),
            entry.ErrorMessage);
}
