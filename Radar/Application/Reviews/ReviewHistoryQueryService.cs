/*
 * Answers history list queries in a fixed sequence. It loads recent saved runs, keeps those that
 * pass every filter that is set, and optionally keeps only runs whose pack is available. It then
 * sorts them and caps the count. Each entry is flattened into a list item that also carries the
 * pack's file availability and parse outcome. The per-pull-request query skips filtering and
 * sorting and returns items in the order the store gives them.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Lists saved reviews for the history views: filtered, sorted and with each pack file's availability.
/// </summary>
public sealed class ReviewHistoryQueryService : IReviewHistoryQueryService
{
    private readonly IReviewHistoryStore _historyStore;

    public ReviewHistoryQueryService(IReviewHistoryStore historyStore)
    {
        _historyStore = historyStore;
    }

    public async Task<IReadOnlyList<ReviewHistoryListItem>> QueryAsync(ReviewHistoryFilter filter, CancellationToken cancellationToken)
    {
        // Filtering runs in memory on at most ReviewRunLookup.MaxHistoryEntries recent entries, so
        // runs older than that window never appear, whatever the filter.
        var entries = await _historyStore.LoadRecentAsync(ReviewRunLookup.MaxHistoryEntries, cancellationToken);
        var items = entries.Where(entry => Matches(entry, filter)).Select(ToListItem);
        // Only an explicit true narrows the list; null and false keep runs with any availability.
        if (filter.OnlyWithAvailableFiles == true)
        {
            items = items.Where(item => item.FileAvailability == ReviewFileAvailability.Available);
        }

        // Unmatched sort values fall back to newest first. The secondary key keeps the runs of one
        // repository, pull request, provider or profile newest first.
        var sorted = filter.Sort switch
        {
            ReviewHistorySort.OldestFirst => items.OrderBy(item => item.StartedAt),
            ReviewHistorySort.RepositoryThenNewest => items.OrderBy(item => item.RepositoryName, StringComparer.OrdinalIgnoreCase).ThenByDescending(item => item.StartedAt),
            ReviewHistorySort.PullRequestThenNewest => items.OrderBy(item => item.PullRequestId).ThenByDescending(item => item.StartedAt),
            ReviewHistorySort.ProviderThenNewest => items.OrderBy(item => item.ProviderName, StringComparer.OrdinalIgnoreCase).ThenByDescending(item => item.StartedAt),
            ReviewHistorySort.ProfileThenNewest => items.OrderBy(item => item.ReviewProfileId, StringComparer.OrdinalIgnoreCase).ThenByDescending(item => item.StartedAt),
            _ => items.OrderByDescending(item => item.StartedAt)
        };
        // A MaxResults of zero or less means 100.
        return sorted.Take(filter.MaxResults <= 0 ? 100 : filter.MaxResults).ToArray();
    }

    public async Task<IReadOnlyList<ReviewHistoryListItem>> QueryForPullRequestAsync(PullRequestRef pullRequest, int count, CancellationToken cancellationToken = default)
    {
        // Count and order are left to the store; no filter applies here.
        var entries = await _historyStore.LoadForPullRequestAsync(pullRequest, count, cancellationToken);
        return entries.Select(ToListItem).ToArray();
    }

    private static bool Matches(ReviewHistoryEntry entry, ReviewHistoryFilter filter)
    {
        var run = entry.Run;
        // Each criterion is skipped when its filter value is blank or null. Text fields compare
        // case-insensitively. StartedFrom and StartedTo are both inclusive, and all set criteria
        // must hold.
        return (string.IsNullOrWhiteSpace(filter.SearchText) || MatchesSearch(run, filter.SearchText.Trim()))
            && (string.IsNullOrWhiteSpace(filter.RepositoryId) || string.Equals(run.PullRequest.RepositoryId, filter.RepositoryId, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.RepositoryName) || string.Equals(run.RepositoryName, filter.RepositoryName, StringComparison.OrdinalIgnoreCase))
            && (filter.PullRequestId is null || run.PullRequestId == filter.PullRequestId)
            && (string.IsNullOrWhiteSpace(filter.ReviewProfileId) || string.Equals(run.ReviewProfileId, filter.ReviewProfileId, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.ProviderName) || string.Equals(run.ProviderName, filter.ProviderName, StringComparison.OrdinalIgnoreCase))
            && (filter.Status is null || run.Status == filter.Status)
            && (filter.StartedFrom is null || run.StartedAt >= filter.StartedFrom)
            && (filter.StartedTo is null || run.StartedAt <= filter.StartedTo)
            && (filter.Trigger is null || run.Trigger == filter.Trigger)
            && (filter.Archived is null || entry.IsArchived == filter.Archived);
    }

    /// <summary>
    /// Case-insensitive substring search over title, repository, provider, model and profile. For
    /// the id, leading '#' and '!' are stripped and the digits matched as a substring. So "#42"
    /// finds 42, 142 and 420, and a bare "#" matches every run.
    /// </summary>
    private static bool MatchesSearch(ReviewRun run, string text)
        => run.PullRequestTitle.Contains(text, StringComparison.OrdinalIgnoreCase)
            || run.RepositoryName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || run.ProviderName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || run.Model.Contains(text, StringComparison.OrdinalIgnoreCase)
            || run.ReviewProfileId.Contains(text, StringComparison.OrdinalIgnoreCase)
            || run.PullRequestId.ToString().Contains(text.TrimStart('#', '!'), StringComparison.Ordinal);

    private static ReviewHistoryListItem ToListItem(ReviewHistoryEntry entry)
    {
        var run = entry.Run;
        // The entry's own parse outcome wins over the structured result's. When both are missing
        // the outcome is null and the fallback flag below is false.
        var parseOutcome = entry.ParseOutcome ?? entry.StructuredReviewResult?.ParseOutcome;
        return new ReviewHistoryListItem(
            run.Id,
            run.PullRequest.RepositoryId,
            run.RepositoryName,
            run.PullRequestId,
            run.PullRequestTitle,
            run.ReviewProfileId,
            run.ProviderName,
            run.Model,
            run.Status,
            run.StartedAt,
            run.CompletedAt,
            run.Duration,
            run.OutputFilePath,
            ReviewRunLookup.FileAvailability(run),
            run.CodeMayHaveLeftMachine,
            entry.IncludedFileCount,
            entry.ExcludedFileCount,
            run.ErrorMessage,
            run.Depth,
            run.ExecutionMode,
            run.EstimatedInputTokens,
            run.EstimatedModelCalls,
            run.PassCount,
            parseOutcome == ReviewParseOutcome.Fallback,
            run.ErrorCode,
            parseOutcome,
            run.Trigger,
            entry.IsArchived);
    }
}
