extern alias stubs;

using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.GenAI;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;
using stubs::Radar.Stubs;

namespace Radar.Tests;

public sealed class AuthorOpinionTests : IClassFixture<RadarAppFactory>
{
    private readonly RadarAppFactory _factory;

    public AuthorOpinionTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task MockOpinionOnTheStubCatalogPullRequestIsWrittenSavedAndPreviewed()
    {
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        var packs = await ConfigureAsync(stub);
        var stages = new List<AuthorOpinionGenerationStage>();

        var result = await GenerateAsync("Mock", new SyncProgress<AuthorOpinionGenerationProgress>(progress => stages.Add(progress.Stage)));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(Enum.GetValues<AuthorOpinionGenerationStage>()[..9], stages);
        Assert.Equal(AuthorOpinionReadiness.NeedsAttentionBeforeReview, result.Opinion!.Readiness);
        Assert.Equal(["R-1", "R-2", "R-3"], result.Opinion.Recommendations.Select(item => item.RecommendationId));
        Assert.Equal(AuthorOpinionExampleType.LoggingExample, result.Opinion.Recommendations[1].Example.Type);
        Assert.Equal(Path.Combine(packs, "catalog-service-148217-cache-catalog-sku-lookups-author-opinion.md"), result.OutputFile!.FilePath);

        var saved = (await _factory.Service<IAuthorOpinionHistoryStore>().LoadRecentAsync(50, default)).Single(entry => entry.OpinionId == result.HistoryEntry!.OpinionId);
        Assert.Equal((AuthorOpinionRunStatus.Completed, new AuthorOpinionRecommendationCounts(1, 1, 1)), (saved.Status, saved.RecommendationCounts));

        var preview = await _factory.Service<IAuthorOpinionPreviewService>().LoadAsync(saved.OpinionId, default);
        Assert.True(preview.IsFound);
        Assert.Equal(ReviewFileAvailability.Available, preview.Preview!.FileAvailability);
        foreach (var text in new[] { "## Readiness\n\nNeeds attention before review", "### R-2: Remove or redact customer email from lookup logs",
                     "- Diff · `src/Catalog/Api/Controllers/CatalogController.cs` new lookup log line:", "Example (Logging example, illustrative):",
                     "## Questions to Answer\n\n- What invalidates", "## Suggested Validation", "## Limitations" })
        {
            Assert.Contains(text, preview.Preview.Markdown);
        }

        Assert.Contains("<h3>R-1: Add a cache invalidation story for SKU updates</h3>", preview.Preview.RenderedHtml);
    }

    [Fact]
    public async Task FailingOrCancelledRunsGiveTheirReasonAndAreSaved()
    {
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        await ConfigureAsync(stub);

        var result = await GenerateAsync("Broken");
        var cancelled = await GenerateAsync("Mock", cancellationToken: new CancellationToken(canceled: true));

        Assert.False(result.IsSuccess);
        Assert.Contains("no-such-model", result.ErrorMessage);
        var saved = (await _factory.Service<IAuthorOpinionHistoryStore>().LoadRecentAsync(50, default)).Single(entry => entry.OpinionId == result.HistoryEntry!.OpinionId);
        Assert.Equal((AuthorOpinionRunStatus.Failed, result.ErrorMessage), (saved.Status, saved.ErrorMessage));
        var preview = await _factory.Service<IAuthorOpinionPreviewService>().LoadAsync(saved.OpinionId, default);
        Assert.Equal(ReviewFileAvailability.NotGenerated, preview.Preview!.FileAvailability);
        Assert.Equal((AuthorOpinionRunStatus.Cancelled, "Author opinion generation was cancelled."), (cancelled.HistoryEntry!.Status, cancelled.ErrorMessage));
    }

    [Fact]
    public void ParserRefusesAnAnswerThatIsNotOpinionJson()
    {
        var parser = _factory.Service<IAuthorOpinionResponseParser>();
        AuthorOpinionParseResult Parse(string text) => parser.Parse(
            new ReviewModelResponse(true, text, null, null, "Stub", "m", "stop", TimeSpan.Zero, new Dictionary<string, string>()),
            new PullRequestReviewContext(
                new PullRequestDetails(new PullRequestRef("o", "p", "r", "repo", 1, PullRequestProviderSource.GitHub), "T", null, null, null, null, DateTimeOffset.UtcNow, null, null, null, null, null, []),
                [], [], null, null, [], [], new ReviewContextMetrics(0, 0, 0, 0, 0, 0, 0, 0, 0, false, false, "Small"), [], DateTimeOffset.UtcNow),
            new AuthorOpinionGenerationOptions("Stub", "m", null, null, true, AuthorOpinionFocus.Balanced, ReviewDepth.Standard, true, null),
            new ReviewModelMetadata("Stub", "Ollama", "m", null, null, null, "stop", TimeSpan.Zero),
            new AuthorOpinionPromptMetadata("v", AuthorOpinionFocus.Balanced, ReviewDepth.Standard, 0, 0, 0, false, false, DateTimeOffset.UtcNow, []));

        var prose = Parse("The change looks fine to me.");
        var fenced = Parse("```json\n{\"readiness\":\"soon\",\"summary\":\"Fine.\",\"recommendations\":[{\"kind\":\"Style\",\"title\":\"Rename\"}]}\n```");

        Assert.False(prose.IsSuccess);
        Assert.Contains("author-opinion JSON", prose.ErrorMessage);
        Assert.Equal((AuthorOpinionReadiness.InsufficientContext, "Fine."), (fenced.Opinion!.Readiness, fenced.Opinion.Summary.Single()));
        Assert.Equal(AuthorOpinionRecommendationKind.Other, fenced.Opinion.Recommendations.Single().Kind);
        Assert.Contains(fenced.Messages, message => message.Message.Contains("'Style'"));
    }

    [Fact]
    public async Task UnknownOpinionIdIsNotFound()
    {
        var preview = await _factory.Service<IAuthorOpinionPreviewService>().LoadAsync("no-such-opinion", default);

        Assert.False(preview.IsFound);
        Assert.Contains("no-such-opinion", preview.Messages.Single().Message);
    }

    private async Task<AuthorOpinionGenerationResult> GenerateAsync(string provider, IProgress<AuthorOpinionGenerationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var scope = _factory.Services.CreateScope();
        var pullRequests = await scope.ServiceProvider.GetRequiredService<IPullRequestRefreshService>().RefreshAsync(new PullRequestQuery());
        var catalog = pullRequests.PullRequests.Single(pr => pr.PullRequestId == 148217);
        return await scope.ServiceProvider.GetRequiredService<IAuthorOpinionWorkflowService>().GenerateAsync(
            new AuthorOpinionGenerationRequest(catalog, provider, RefreshContext: true, ConfirmExternalProvider: false, Progress: progress), cancellationToken);
    }

    private async Task<string> ConfigureAsync(StubServerHandle stub)
    {
        var packs = Path.Combine(_factory.DataDirectory, "packs");
        var mock = RadarSettingsDefaults.Create().GenAi.Providers.Single(provider => provider.Type == GenAiProviderType.Mock);
        var broken = new GenAiProviderSettings("Broken", GenAiProviderType.Ollama, stub.HttpBaseUrl, "no-such-model", null, null, 8192, 2048, 0.1m, 30, false, true, false, new Dictionary<string, string>());
        await _factory.UseAzureDevOpsStubAsync(stub, settings => settings with
        {
            GenAi = new GenAiSettings(mock.Name, [mock, broken]),
            Output = settings.Output with { Folder = packs }
        });
        return packs;
    }
}
