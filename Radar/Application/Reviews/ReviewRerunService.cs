using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

/// <summary>
/// Prepares a new review of the same pull request with the provider, profile and depth of a saved run.
/// </summary>
public sealed class ReviewRerunService : IReviewRerunService
{
    private readonly IReviewHistoryStore _historyStore;

    public ReviewRerunService(IReviewHistoryStore historyStore)
    {
        _historyStore = historyStore;
    }

    public async Task<ReviewRerunRequest> CreateRerunRequestAsync(string reviewRunId, CancellationToken cancellationToken = default)
    {
        var entry = await ReviewRunLookup.FindAsync(_historyStore, reviewRunId, cancellationToken)
            ?? throw new KeyNotFoundException($"No saved review has the id '{reviewRunId}'.");
        var run = entry.Run;
        return new ReviewRerunRequest(
            run.Id,
            run.PullRequest,
            run.ReviewProfileId,
            run.ProviderName,
            RefreshContext: true,
            RequireExternalProviderConfirmation: run.CodeMayHaveLeftMachine,
            run.Depth);
    }
}
