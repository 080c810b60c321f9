using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Finds one saved review run and tells whether its Markdown pack file can be read.
/// </summary>
public static class ReviewRunLookup
{
    /// <summary>The history store keeps at most this many runs.</summary>
    internal const int MaxHistoryEntries = 250;

    public static async Task<ReviewHistoryEntry?> FindAsync(IReviewHistoryStore store, string reviewRunId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(reviewRunId))
        {
            return null;
        }

        var entries = await store.LoadRecentAsync(MaxHistoryEntries, cancellationToken);
        return entries.FirstOrDefault(entry => string.Equals(entry.Run.Id, reviewRunId, StringComparison.OrdinalIgnoreCase));
    }

    public static ReviewFileAvailability FileAvailability(ReviewRun run)
        => FileAvailability(run.OutputFilePath, run.Status == ReviewRunStatus.Completed);

    /// <summary>Whether the pack at <paramref name="outputFilePath"/> can be read; a completed run without a path has none recorded.</summary>
    internal static ReviewFileAvailability FileAvailability(string? outputFilePath, bool completed)
    {
        if (string.IsNullOrWhiteSpace(outputFilePath))
        {
            return completed ? ReviewFileAvailability.PathNotRecorded : ReviewFileAvailability.NotGenerated;
        }

        if (!File.Exists(outputFilePath))
        {
            return ReviewFileAvailability.Missing;
        }

        try
        {
            using var stream = new FileStream(outputFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return ReviewFileAvailability.Available;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return ReviewFileAvailability.Unreadable;
        }
    }

    /// <summary>The pack's text when it is available; a read that fails makes it unreadable.</summary>
    internal static async Task<(string? Markdown, ReviewFileAvailability Availability)> ReadPackAsync(
        string? outputFilePath,
        ReviewFileAvailability availability,
        CancellationToken cancellationToken)
    {
        if (availability != ReviewFileAvailability.Available)
        {
            return (null, availability);
        }

        try
        {
            return (await File.ReadAllTextAsync(outputFilePath!, cancellationToken), availability);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (null, ReviewFileAvailability.Unreadable);
        }
    }
}
