/*
 * Turns a saved author opinion into a request for a fresh run of the same pull request. It reuses
 * the saved provider name, depth and focus, and asks for the context to be collected again. It
 * returns null when the id matches no saved opinion.
 */
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Settings;

namespace Radar.Application.AuthorOpinion;

/// <summary>
/// Prepares a new author opinion of the same pull request with the provider, depth and focus of a saved one.
/// </summary>
public sealed class AuthorOpinionRerunService : IAuthorOpinionRerunService
{
    private readonly IAuthorOpinionHistoryStore _historyStore;
    private readonly ISettingsService _settingsService;

    public AuthorOpinionRerunService(IAuthorOpinionHistoryStore historyStore, ISettingsService settingsService)
    {
        _historyStore = historyStore;
        _settingsService = settingsService;
    }

    public async Task<AuthorOpinionRerunRequest?> CreateRerunRequestAsync(string opinionId, CancellationToken cancellationToken)
    {
        var entry = await AuthorOpinionLookup.FindAsync(_historyStore, opinionId, cancellationToken);
        if (entry is null)
        {
            return null;
        }

        var settings = await _settingsService.LoadAsync(cancellationToken);
        // The provider is matched by name, ignoring case; if it is still configured, its current
        // CodeMayLeaveMachine setting decides whether confirmation is needed, otherwise the flag
        // the saved run recorded is used.
        var provider = settings.GenAi.Providers.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, entry.ProviderName, StringComparison.OrdinalIgnoreCase));
        return new AuthorOpinionRerunRequest(
            entry.OpinionId,
            entry.PullRequest,
            entry.ProviderName,
            RefreshContext: true,
            RequireExternalProviderConfirmation: provider?.CodeMayLeaveMachine ?? entry.CodeMayHaveLeftMachine,
            entry.Depth,
            entry.Focus);
    }
}
