using Radar.Application.Reviews;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Reviews;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Finds one saved author opinion and tells whether its Markdown pack file can be read.
/// </summary>
public static class AuthorOpinionLookup
{
    /// <summary>The history store keeps at most this many opinions.</summary>
    internal const int MaxHistoryEntries = 250;

    public static async Task<AuthorOpinionHistoryEntry?> FindAsync(IAuthorOpinionHistoryStore store, string opinionId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(opinionId))
        {
            return null;
        }

        var entries = await store.LoadRecentAsync(MaxHistoryEntries, cancellationToken);
        return entries.FirstOrDefault(entry => string.Equals(entry.OpinionId, opinionId, StringComparison.OrdinalIgnoreCase));
    }

    public static ReviewFileAvailability FileAvailability(AuthorOpinionHistoryEntry entry)
        => ReviewRunLookup.FileAvailability(entry.OutputFilePath, entry.Status == AuthorOpinionRunStatus.Completed);
}
