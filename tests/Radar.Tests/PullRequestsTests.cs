/*
 * Tests the pull request pipeline. A refresh lists pull requests from both the Azure DevOps and
 * GitHub stubs, and the context builder reads changed files through each source client. The file
 * classifier sorts paths by kind. The context builder is also driven with a fake client to check
 * exclusions, truncation, limits and failure for an unknown source. ConfigureBothSourcesAsync
 * points settings and secrets at a running stub before the refresh tests. The class fixture shares
 * one RadarAppFactory, so those settings persist for later tests.
 */
extern alias stubs;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Radar.Application.PullRequests;
using Radar.Domain.PullRequests;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using stubs::Radar.Stubs;

namespace Radar.Tests;

public sealed class PullRequestsTests : IClassFixture<RadarAppFactory>
{
    /// <summary>
    /// Its Source of GitHub matches the fake client's Source, which lets the builder pick that
    /// client.
    /// </summary>
    private static readonly PullRequestRef GitHubPullRequest = new("octo-org", "", "1", "shop", 7, PullRequestProviderSource.GitHub);

    private readonly RadarAppFactory _factory;

    public PullRequestsTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task RefreshListsOpenPullRequestsFromBothStubSourcesAndWarnsAboutARefusedRepository()
    {
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        // The extra repository name is one the stub refuses. It must surface as a warning naming
        // it rather than failing the whole refresh.
        await ConfigureBothSourcesAsync(stub, "no-such-repo");

        using var scope = _factory.Services.CreateScope();
        var refresh = scope.ServiceProvider.GetRequiredService<IPullRequestRefreshService>();
        var result = await refresh.RefreshAsync(new PullRequestQuery());

        Assert.Null(result.Error);
        // Results from both sources together report Mixed, and stub pull request 147990 must be
        // absent from the combined list.
        Assert.Equal(PullRequestProviderSource.Mixed, result.Source);
        Assert.Contains(result.PullRequests, pr => pr.Source == PullRequestProviderSource.AzureDevOps && pr.PullRequestId == 148217 && pr.RepositoryName == "catalog-service");
        Assert.DoesNotContain(result.PullRequests, pr => pr.PullRequestId == 147990);
        Assert.Contains(result.PullRequests, pr => pr.Source == PullRequestProviderSource.GitHub && pr.PullRequestId == 42 && pr.RepositoryName == "inventory-api");
        Assert.Contains(result.Warnings, warning => warning.RepositoryName?.Contains("no-such-repo") == true);

        // Filtering by Source limits both the reported source and every returned pull request to
        // GitHub.
        var gitHub = await refresh.RefreshAsync(new PullRequestQuery(Source: PullRequestProviderSource.GitHub));
        Assert.Equal(PullRequestProviderSource.GitHub, gitHub.Source);
        Assert.All(gitHub.PullRequests, pr => Assert.Equal(PullRequestProviderSource.GitHub, pr.Source));
    }

    [Fact]
    public async Task ContextBuilderReadsChangedFilesThroughEachSourceClient()
    {
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        await ConfigureBothSourcesAsync(stub);
        using var scope = _factory.Services.CreateScope();
        var pullRequests = (await scope.ServiceProvider.GetRequiredService<IPullRequestRefreshService>().RefreshAsync(new PullRequestQuery())).PullRequests;
        var builder = scope.ServiceProvider.GetRequiredService<IPullRequestReviewContextBuilder>();

        // Azure DevOps paths keep a leading slash and GitHub paths do not, so each file is matched
        // in its provider's own path form. Each must come back as a diff containing a hunk header.
        foreach (var (source, id, path) in new[] { (PullRequestProviderSource.AzureDevOps, 148217, "/src/Catalog/Services/CatalogLookupService.cs"), (PullRequestProviderSource.GitHub, 42, "src/Inventory/StockReservationService.cs") })
        {
            var pr = pullRequests.Single(candidate => candidate.Source == source && candidate.PullRequestId == id);
            var result = await builder.BuildAsync(pr.ToRef(), ReviewContextLimits.Default, CancellationToken.None);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            var file = Assert.Single(result.Context!.IncludedFiles, candidate => candidate.Path == path);
            Assert.Equal(FileContentMode.Diff, file.ContentMode);
            Assert.Contains("@@", file.ContentOrDiff);
        }
    }

    /// <summary>
    /// Change type delete wins over the path, so src/Shop/Old.cs is Deleted, not Code. Designer
    /// files and files under a Generated folder both count as Generated.
    /// </summary>
    [Theory]
    [InlineData("src/Shop/Cart.cs", "edit", FileChangeClassification.Code)]
    [InlineData("tests/Shop.Tests/CartTests.cs", "edit", FileChangeClassification.Test)]
    [InlineData("src/Shop/Forms/Main.Designer.cs", "edit", FileChangeClassification.Generated)]
    [InlineData("src/Shop/Generated/Client.cs", "add", FileChangeClassification.Generated)]
    [InlineData("web/package-lock.json", "edit", FileChangeClassification.LockFile)]
    [InlineData("Cargo.lock", "edit", FileChangeClassification.LockFile)]
    [InlineData("assets/logo.png", "add", FileChangeClassification.Binary)]
    [InlineData("appsettings.json", "edit", FileChangeClassification.Configuration)]
    [InlineData("docs/setup.md", "edit", FileChangeClassification.Documentation)]
    [InlineData("src/Shop/Old.cs", "delete", FileChangeClassification.Deleted)]
    public void ClassifiesByPathAndChangeType(string path, string changeType, FileChangeClassification expected)
    {
        var classifier = _factory.Service<IFileChangeClassifier>();

        Assert.Equal(expected, classifier.Classify(path, changeType, new FileContentMetadata(null, null, null)));
    }

    [Fact]
    public async Task ContextBuilderExcludesWithReasonsTruncatesAndStopsAtTheTotalBudget()
    {
        // Traced with 100 characters per file and 200 in total. Cart.cs adds 30. Big.cs is cut
        // from 150 to 100, making 130. The lock file, Designer file, png and Migrations file are
        // excluded for their kind or the pattern. docs/setup.md has no diff, so the fake supplies
        // 7 characters of current content, making 137. Late.cs at 80 would reach 217 and is
        // excluded. After.cs at 1 would fit but is excluded too, so no file is included once the
        // budget is hit.
        var client = new FakeContextClient(
            Change("src/Shop/Cart.cs", new string('a', 30)),
            Change("src/Shop/Big.cs", new string('b', 150)),
            Change("package-lock.json", "{}"),
            Change("src/Shop/Main.Designer.cs", "x"),
            Change("assets/logo.png", null),
            Change("src/Shop/Migrations/Init.cs", "m"),
            Change("docs/setup.md", null),
            Change("src/Shop/Late.cs", new string('c', 80)),
            Change("src/Shop/After.cs", "d"));
        var limits = ReviewContextLimits.Default with { MaxCharactersPerFile = 100, MaxTotalContextCharacters = 200, ExcludePatterns = ["**/Migrations/*.cs"] };

        var result = await Builder(client).BuildAsync(GitHubPullRequest, limits, CancellationToken.None);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var context = result.Context!;
        Assert.Equal(["src/Shop/Cart.cs", "src/Shop/Big.cs", "docs/setup.md"], context.IncludedFiles.Select(file => file.Path));
        var big = context.IncludedFiles[1];
        Assert.True(big.WasTruncated);
        Assert.Equal(100, big.ContentOrDiff!.Length);
        Assert.NotNull(big.TruncationReason);
        Assert.Equal(FileContentMode.CurrentContent, context.IncludedFiles[2].ContentMode);
        // Exclusions keep their input order, and each one has a reason and non-empty detail.
        Assert.Equal(
            [FileExclusionReason.LockFile, FileExclusionReason.Generated, FileExclusionReason.Binary, FileExclusionReason.UserConfiguredExcludePattern,
             FileExclusionReason.OversizedTotalContext, FileExclusionReason.OversizedTotalContext],
            context.ExcludedFiles.Select(file => file.ExclusionReason!.Value));
        Assert.All(context.ExcludedFiles, file => Assert.False(string.IsNullOrWhiteSpace(file.ExclusionDetail)));
        Assert.Equal(30 + 100 + "# Setup".Length, context.Metrics.TotalIncludedCharacters);
        Assert.True(context.Metrics.WasAnyFileTruncated);
        Assert.True(context.Metrics.WasTotalContextTruncated);
        Assert.Contains(result.Warnings, warning => warning.Code == "file_truncated" && warning.FilePath == "src/Shop/Big.cs");
        Assert.Contains(result.Warnings, warning => warning.Code == "total_context_limit");
        // The fake's only iteration has id 1.
        Assert.Equal(1, context.SelectedIterationId);
    }

    [Fact]
    public async Task ContextBuilderStopsAtTheFileLimitAndReportsUnavailableContent()
    {
        // Missing.cs has no diff and its content fetch fails, so it is excluded as
        // ContentUnavailable and does not use up one of the two file slots. C.cs comes after A and
        // B have filled them, so it is excluded with OversizedTotalContext and a
        // file_limit_reached warning.
        var client = new FakeContextClient(Change("src/A.cs", "a"), Change("src/Missing.cs", null), Change("src/B.cs", "b"), Change("src/C.cs", "c"));
        client.UnavailablePaths.Add("src/Missing.cs");

        var result = await Builder(client).BuildAsync(GitHubPullRequest, ReviewContextLimits.Default with { MaxFiles = 2 }, CancellationToken.None);

        var context = result.Context!;
        Assert.Equal(["src/A.cs", "src/B.cs"], context.IncludedFiles.Select(file => file.Path));
        Assert.Equal(FileExclusionReason.ContentUnavailable, context.ExcludedFiles.Single(file => file.Path == "src/Missing.cs").ExclusionReason);
        Assert.Equal(FileExclusionReason.OversizedTotalContext, context.ExcludedFiles.Single(file => file.Path == "src/C.cs").ExclusionReason);
        Assert.Contains(result.Warnings, warning => warning.Code == "file_limit_reached");
        Assert.Contains(result.Warnings, warning => warning.Code == "content_unavailable");
    }

    [Fact]
    public async Task ContextBuilderFailsForASourceWithoutAContextClient()
    {
        // The builder holds only the GitHub fake, so a Mock reference finds no client. It must
        // fail with a message naming the source.
        var result = await Builder(new FakeContextClient()).BuildAsync(GitHubPullRequest with { Source = PullRequestProviderSource.Mock }, ReviewContextLimits.Default, CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Contains("Mock", result.ErrorMessage);
    }

    /// <summary>
    /// Each call replaces the source-control list as a whole, so repositories added by one test
    /// don't carry into the next. The tokens are stored under the Azure DevOps key and the GitHub
    /// provider's own key.
    /// </summary>
    private async Task ConfigureBothSourcesAsync(StubServerHandle stub, params string[] extraGitHubRepositories)
    {
        IReadOnlyList<SourceRepositorySettings> repositories = new[] { "inventory-api", "docs-site" }.Concat(extraGitHubRepositories)
            .Select(name => new SourceRepositorySettings(name, null, null, true, [], []))
            .ToList();
        var gitHub = new SourceControlProviderSettings("GitHub", SourceControlProviderType.GitHub, true, stub.HttpBaseUrl, stub.GitHubOwner, null,
            repositories, [], ReviewerMode.RepositoryScope, "", "", 50, 30, new Dictionary<string, string>());
        await _factory.Services.UpdateSettingsAsync(settings => settings with
        {
            AzureDevOps = settings.AzureDevOps with { OrganizationUrl = stub.AzureDevOpsOrganizationUrl, Project = stub.AzureDevOpsProject, ReviewerMode = ReviewerMode.RepositoryScope },
            SourceControl = new SourceControlSettings("GitHub", [gitHub])
        });
        var secrets = _factory.Service<ISecretStore>();
        await secrets.SetSecretAsync(SecretKeys.AzureDevOpsPersonalAccessToken, stub.AzureDevOpsPersonalAccessToken!);
        await secrets.SetSecretAsync(SecretKeys.SourceControlToken(gitHub.Name), stub.GitHubToken!);
    }

    /// <summary>
    /// Builds the real builder with the fake as its only context client, the classifier from the
    /// app's services and a null logger.
    /// </summary>
    private PullRequestReviewContextBuilder Builder(FakeContextClient client) =>
        new([client], _factory.Service<IFileChangeClassifier>(), NullLogger<PullRequestReviewContextBuilder>.Instance);

    /// <summary>
    /// Every change is an edit with empty metadata. A null diff leaves the builder to fetch the
    /// file's content from the client.
    /// </summary>
    private static RawFileChange Change(string path, string? diff) =>
        new(null, null, path, null, "edit", null, new FileContentMetadata(null, null, null), false, diff);

    /// <summary>
    /// Answers every call with fixed data: one commit, one iteration with id 1, and the given
    /// changes for any iteration. Any path not in UnavailablePaths gets current content # Setup,
    /// which is 7 characters long.
    /// </summary>
    private sealed class FakeContextClient(params RawFileChange[] changes) : IPullRequestContextClient
    {
        public HashSet<string> UnavailablePaths { get; } = [];

        public PullRequestProviderSource Source => PullRequestProviderSource.GitHub;

        public Task<PullRequestDetails> GetPullRequestDetailsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken) =>
            Task.FromResult(new PullRequestDetails(pullRequest, "Cart fixes", null, "Ana", "fix", "main", DateTimeOffset.UtcNow, null, "open", null, null, false, []));

        public Task<IReadOnlyList<CommitSummary>> GetPullRequestCommitsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<CommitSummary>>([new CommitSummary("abcdef1234", "abcdef12", "Fix", "Ana", null, null)]);

        public Task<IReadOnlyList<PullRequestIterationSummary>> GetPullRequestIterationsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<PullRequestIterationSummary>>([new PullRequestIterationSummary(1, "Current head", "push", null, "abcdef1234", "0123456789", ["abcdef1234"])]);

        public Task<IReadOnlyList<RawFileChange>> GetPullRequestIterationChangesAsync(PullRequestRef pullRequest, int iterationId, int? compareToIterationId, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<RawFileChange>>(changes);

        public Task<FileContentFetchResult> TryGetFileContentAsync(PullRequestRef pullRequest, RawFileChange change, CancellationToken cancellationToken) =>
            Task.FromResult(UnavailablePaths.Contains(change.Path)
                ? FileContentFetchResult.Unavailable("Not found at the head commit.")
                : new FileContentFetchResult(true, FileContentMode.CurrentContent, "# Setup", null, 7));
    }
}
