/*
 * Refreshes open pull requests from the saved connection. With no organization URL the source is
 * simply not set up and the result is empty without an error; any other settings problem is
 * returned as the validation error. Repositories follow the include and exclude lists, target
 * branches the query or the saved defaults, and the reviewer mode narrows the list last.
 */
using Radar.Domain.PullRequests;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;

namespace Radar.AzureDevOps;

public sealed class AzureDevOpsPullRequestRefreshProvider : ISourceControlPullRequestRefreshProvider
{
    private readonly IAzureDevOpsPullRequestClient _client;
    private readonly ISettingsService _settingsService;
    private readonly ISecretStore _secretStore;

    public AzureDevOpsPullRequestRefreshProvider(IAzureDevOpsPullRequestClient client, ISettingsService settingsService, ISecretStore secretStore)
    {
        _client = client;
        _settingsService = settingsService;
        _secretStore = secretStore;
    }

    public PullRequestProviderSource Source => PullRequestProviderSource.AzureDevOps;

    public string ProviderName => "Azure DevOps";

    public async Task<PullRequestRefreshResult> RefreshAsync(PullRequestQuery query, CancellationToken cancellationToken)
    {
        var settings = (await _settingsService.LoadAsync(cancellationToken)).AzureDevOps;
        if (string.IsNullOrWhiteSpace(settings.OrganizationUrl)) return new PullRequestRefreshResult([], [], null, Source);

        var pat = await _secretStore.GetSecretAsync(SecretKeys.AzureDevOpsPersonalAccessToken, cancellationToken);
        // Any settings or PAT problem reported by ValidateSettings is returned as the error. The
        // next line uses Project and the PAT with null-forgiving operators and relies on this
        // check having passed.
        if (AzureDevOpsNormalization.ValidateSettings(settings, pat) is { } invalid) return new PullRequestRefreshResult([], [], invalid, Source);

        var connection = new AzureDevOpsConnectionSettings(settings.OrganizationUrl.Trim(), settings.Project!.Trim(), pat!, settings.PageSize, settings.RequestTimeoutSeconds);
        try
        {
            // An empty include list keeps every repository. Include and exclude entries match
            // either the name or the ID, ignoring case, and exclusion runs after inclusion, so a
            // repository in both lists is dropped. A query repository name matches names only.
            var included = AzureDevOpsNormalization.NormalizeList(settings.Repositories);
            var excluded = AzureDevOpsNormalization.NormalizeList(settings.ExcludedRepositories);
            var repositories = (await _client.GetRepositoriesAsync(connection, cancellationToken))
                .Where(repository => included.Count == 0 || included.Contains(repository.Name, StringComparer.OrdinalIgnoreCase) || included.Contains(repository.Id, StringComparer.OrdinalIgnoreCase))
                .Where(repository => !excluded.Contains(repository.Name, StringComparer.OrdinalIgnoreCase) && !excluded.Contains(repository.Id, StringComparer.OrdinalIgnoreCase))
                .Where(repository => string.IsNullOrWhiteSpace(query.RepositoryName) || string.Equals(repository.Name, query.RepositoryName.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A query branch replaces the saved default branches entirely rather than adding to
            // them.
            var targetBranches = string.IsNullOrWhiteSpace(query.TargetBranch)
                ? AzureDevOpsNormalization.NormalizeList(settings.DefaultTargetBranches)
                : [query.TargetBranch.Trim()];

            var page = await _client.GetOpenPullRequestsAsync(new AzureDevOpsPullRequestQuery(connection, repositories, targetBranches), cancellationToken);
            // When the page reports an error, its items are discarded but its warnings are kept.
            if (page.Error is not null) return new PullRequestRefreshResult([], page.Warnings, page.Error, Source);

            // Read only after the page succeeds. The ID is used both to filter for the current
            // user and when building each summary.
            var myIdentityId = await _client.GetAuthenticatedUserIdAsync(connection, cancellationToken);
            // Each query value overrides its saved setting separately; null in the query means the
            // saved value is used.
            var reviewerMode = query.ReviewerMode ?? settings.ReviewerMode;
            var reviewer = query.ReviewerDisplayNameOrEmail ?? settings.ReviewerDisplayNameOrEmail;
            var team = query.TeamName ?? settings.TeamName;
            // AssignedToMe matches a reviewer by identity ID or by the configured display or
            // unique name. AssignedToTeam needs a container reviewer named as the team, or whose
            // display name ends with a backslash and the team: team "Core" matches "[Proj]\Core".
            // Any other mode keeps all.
            var pullRequests = page.Items
                .Where(pr => reviewerMode switch
                {
                    ReviewerMode.AssignedToMe => pr.Reviewers.Any(r => string.Equals(r.Id, myIdentityId, StringComparison.OrdinalIgnoreCase) || IsNamed(r, reviewer)),
                    ReviewerMode.AssignedToTeam => pr.Reviewers.Any(r => r.IsContainer && (IsNamed(r, team) || (r.DisplayName?.EndsWith("\\" + team?.Trim(), StringComparison.OrdinalIgnoreCase) ?? false))),
                    _ => true,
                })
                .Select(pr => AzureDevOpsMapper.ToSummary(pr, connection, myIdentityId))
                .ToList();
            return new PullRequestRefreshResult(pullRequests, page.Warnings, null, Source);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && AzureDevOpsPullRequestClient.MapException(ex) is { } error)
        {
            return new PullRequestRefreshResult([], [], error, Source);
        }
    }

    /// <summary>
    /// A blank name never matches. Otherwise the trimmed name is compared, ignoring case, with both
    /// the display name and the unique name.
    /// </summary>
    private static bool IsNamed(AzureDevOpsReviewer reviewer, string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && (string.Equals(reviewer.DisplayName, name.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(reviewer.UniqueName, name.Trim(), StringComparison.OrdinalIgnoreCase));
}
