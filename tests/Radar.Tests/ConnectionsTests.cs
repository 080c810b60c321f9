/*
 * Checks the source-control connection paths against a local stub server. The Azure DevOps client
 * counts the stub's enabled repositories and turns a wrong personal access token into an
 * authentication error. GitHub provider settings are validated and then converted into a
 * connection that finds both configured repositories. The selected source kind is resolved from
 * settings alone. All three tests share one RadarAppFactory through the class fixture, while each
 * connection test starts its own stub, disposes it on exit and resolves its client from a fresh
 * scope.
 */
extern alias stubs;

using Microsoft.Extensions.DependencyInjection;
using Radar.Application.Configuration;
using Radar.AzureDevOps;
using Radar.Domain.Settings;
using Radar.GitHub;
using stubs::Radar.Stubs;

namespace Radar.Tests;

public sealed class ConnectionsTests : IClassFixture<RadarAppFactory>
{
    private readonly RadarAppFactory _factory;

    public ConnectionsTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task AzureDevOpsTestConnectionCountsTheStubRepositoriesAndMapsAWrongPat()
    {
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        using var scope = _factory.Services.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<IAzureDevOpsPullRequestClient>();
        // Only the token changes between the two calls, so the second result shows how a refused
        // token is mapped: it is expected to be an authentication error with code ADO-401.
        AzureDevOpsConnectionSettings Connection(string pat) => new(stub.AzureDevOpsOrganizationUrl, stub.AzureDevOpsProject, pat, 100, 30);

        var connected = await client.TestConnectionAsync(Connection(stub.AzureDevOpsPersonalAccessToken!), CancellationToken.None);
        var refused = await client.TestConnectionAsync(Connection("wrong-pat"), CancellationToken.None);

        Assert.True(connected.Succeeded, connected.Error?.TechnicalMessage);
        // Disabled repositories in the stub data are left out of the expected count, so a client
        // that counted them would fail here.
        Assert.Equal(stub.Data.AzureDevOps.Data.Repositories.Count(repository => !repository.IsDisabled), connected.RepositoryCount);
        Assert.False(refused.Succeeded);
        Assert.True(refused.Error!.IsAuthenticationError);
        Assert.Equal("ADO-401", refused.Error.Code);
    }

    [Fact]
    public async Task GitHubTestConnectionFindsTheConfiguredStubRepositories()
    {
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        using var scope = _factory.Services.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<IGitHubPullRequestClient>();
        var provider = new SourceControlProviderSettings("GitHub", SourceControlProviderType.GitHub, true, stub.HttpBaseUrl, stub.GitHubOwner, null,
            [new SourceRepositorySettings("inventory-api", null, null, true, [], []), new SourceRepositorySettings("docs-site", null, null, true, [], [])],
            [], ReviewerMode.RepositoryScope, "", "", 50, 30, new Dictionary<string, string>());

        // ValidateSettings returns null for valid settings. Calling it with no token must give
        // VAL-1010 marked as not retryable.
        Assert.Null(GitHubNormalization.ValidateSettings(provider, stub.GitHubToken));
        var missingToken = GitHubNormalization.ValidateSettings(provider, null);
        Assert.Equal(("VAL-1010", false), (missingToken!.Code, missingToken.CanRetry));
        var result = await client.TestConnectionAsync(GitHubNormalization.ToConnection(provider, stub.GitHubToken!), CancellationToken.None);

        Assert.True(result.Succeeded, result.Error?.TechnicalMessage);
        Assert.Equal(2, result.RepositoryCount);
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void SelectedSourceKindWinsThenTheConfiguredSourceDecides()
    {
        var defaults = RadarSettingsDefaults.Create();
        var gitHub = new SourceControlProviderSettings("GitHub", SourceControlProviderType.GitHub, true, null, "octo-org", null,
            [], [], ReviewerMode.RepositoryScope, "", "", 50, 30, new Dictionary<string, string>());
        // The checks below run in this order. With nothing configured the result is null. With an
        // Azure DevOps organization URL and an enabled GitHub provider but no explicit choice,
        // Azure DevOps wins. Clearing the URL leaves GitHub. An explicit SelectedSourceKind
        // overrides the URL. A disabled GitHub provider counts as not configured.
        var both = defaults with
        {
            AzureDevOps = defaults.AzureDevOps with { OrganizationUrl = "https://dev.azure.com/contoso" },
            SourceControl = new SourceControlSettings(null, [gitHub])
        };

        Assert.Null(ConfigurationHealthService.ResolveSelectedSourceKind(defaults));
        Assert.Equal(SourceControlProviderType.AzureDevOps, ConfigurationHealthService.ResolveSelectedSourceKind(both));
        Assert.Equal(SourceControlProviderType.GitHub, ConfigurationHealthService.ResolveSelectedSourceKind(both with { AzureDevOps = defaults.AzureDevOps }));
        Assert.Equal(SourceControlProviderType.GitHub, ConfigurationHealthService.ResolveSelectedSourceKind(both with { SelectedSourceKind = SourceControlProviderType.GitHub }));
        Assert.Null(ConfigurationHealthService.ResolveSelectedSourceKind(defaults with { SourceControl = new SourceControlSettings(null, [gitHub with { IsEnabled = false }]) }));
    }
}
