/*
 * Drives review generation end to end through the app's orchestrator. A derived host swaps in a
 * context client that serves a fixed catalog diff, helpers save provider and output settings, and
 * the tests check stages, the written pack, evidence, history and inbox. Other tests call the
 * response parser and the evidence service directly on a context built from the same diff, and one
 * renders the progress page with bUnit while an execution slot is held. All tests share one
 * factory, so settings, history, inbox and license state carry between them; the license test
 * restores what it changes.
 */
extern alias stubs;

using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Radar.App.Components.Pages;
using Radar.Application.Monitoring;
using Radar.Application.Reviews;
using Radar.Domain.GenAI;
using Radar.Domain.Inbox;
using Radar.Domain.Licensing;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;
using stubs::Radar.Stubs;

namespace Radar.Tests;

public sealed class ReviewGenerationTests : IClassFixture<RadarAppFactory>
{
    // New-side lines 12-20 of the catalog service; 18 is the cache write, 19 a Thread.Sleep.
    private const string CatalogPath = "src/Catalog/Services/CatalogLookupService.cs";
    /// <summary>
    /// The hunk's new side starts at 12 and spans 9 lines. Context takes 12 to 14, the removed line
    /// takes no new number, added lines are 15 to 19 and the trailing context is 20.
    /// </summary>
    private const string CatalogDiff =
        "@@ -12,5 +12,9 @@ public sealed class CatalogLookupService\n" +
        "         if (string.IsNullOrWhiteSpace(sku))\n" +
        "             throw new ArgumentException(\"SKU is required.\", nameof(sku));\n" +
        " \n" +
        "-        var item = await repository.FindBySkuAsync(sku, cancellationToken);\n" +
        "+        var cached = await cache.GetAsync(sku, cancellationToken);\n" +
        "+        if (cached is not null) return cached;\n" +
        "+        var item = await repository.FindBySkuAsync(sku.Trim(), cancellationToken);\n" +
        "+        await cache.SetAsync(sku, item, TimeSpan.FromHours(24), cancellationToken);\n" +
        "+        Thread.Sleep(50);\n" +
        "         if (item is null)\n";

    /// <summary>
    /// Its Mock source matches CatalogContextClient.Source, and 148217 is the id the inbox lookups
    /// below search for.
    /// </summary>
    private static readonly PullRequestSummary CatalogPullRequest = new(
        "contoso", "Radar", "repo-1", "catalog-service", 148217, "Cache catalog SKU lookups", "Priya Shah", "priya",
        "feature/cache", "main", DateTimeOffset.UtcNow, null, [], 1, "Small", "active", "https://example.invalid/pr/148217", PullRequestProviderSource.Mock);

    private readonly RadarAppFactory _factory;
    /// <summary>
    /// _app is a derived host with the catalog context client registered, and _factory is the base
    /// host. Generation runs through _app while stores are read through _factory, so the tests rely
    /// on both hosts using the same temp settings folder.
    /// </summary>
    private readonly WebApplicationFactory<Program> _app;

    public ReviewGenerationTests(RadarAppFactory factory)
    {
        _factory = factory;
        // xUnit constructs the class once per test, so each test builds its own derived host.
        _app = factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddSingleton<IPullRequestContextClient>(new CatalogContextClient())));
    }

    [Fact]
    public async Task MockReviewWalksTheStagesWritesThePackAndRecordsHistoryAndInbox()
    {
        var packs = await UseProvidersAsync(MockProvider());
        var stages = new List<ReviewGenerationStage>();

        // Each reported stage is appended in order for the sequence check below.
        var result = await GenerateAsync("Mock", new SyncProgress<ReviewGenerationProgress>(progress => stages.Add(progress.Stage)));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(
            [ReviewGenerationStage.Queued, ReviewGenerationStage.FetchPullRequestDetails, ReviewGenerationStage.CollectChanges, ReviewGenerationStage.BuildContextWindow,
             ReviewGenerationStage.SendToModel, ReviewGenerationStage.ParseResponse, ReviewGenerationStage.VerifyFindings, ReviewGenerationStage.GenerateMarkdown,
             ReviewGenerationStage.WriteOutput, ReviewGenerationStage.Completed],
            stages);
        // The expected pack name is repository name, PR id and the title lower-cased with spaces
        // turned into hyphens, so "Cache catalog SKU lookups" becomes cache-catalog-sku-lookups.
        Assert.Equal(Path.Combine(packs, "catalog-service-148217-cache-catalog-sku-lookups.md"), result.OutputFile.FilePath);
        var markdown = await File.ReadAllTextAsync(result.OutputFile.FilePath);
        // The risk section must have a blank line between its heading and the level.
        foreach (var section in new[] { "## Summary", "## Risk Level\n\nHigh", "## Findings", "### F-1: Bug", "- Severity: Critical", "## Questions for the Author", "## File-by-File Notes" })
        {
            Assert.Contains(section, markdown);
        }

        var cacheFinding = result.Review!.Findings.Single(finding => finding.Id == "F-1");
        Assert.Equal((ReviewEvidenceAvailability.ExactDiffHunk, 18), (cacheFinding.Evidence!.Availability, cacheFinding.LineNumber));
        // F-2 is expected to point at a file the context does not contain.
        Assert.Equal(ReviewFindingContextStatus.UnknownFile, result.Review.Findings.Single(finding => finding.Id == "F-2").Evidence!.ContextStatus);
        Assert.Equal(ReviewFindingVerificationVerdict.CannotVerify, cacheFinding.Verification!.Verdict);

        // Reads up to 50 recent entries through the base host and picks this run by id, since runs
        // from other tests may also be present.
        var saved = (await _factory.Service<IReviewHistoryStore>().LoadRecentAsync(50, default)).Single(entry => entry.Run.Id == result.Run.Id);
        Assert.Equal((ReviewRunStatus.Completed, result.OutputFile.FilePath, ReviewParseOutcome.StructuredJson), (saved.Run.Status, saved.Run.OutputFilePath, saved.ParseOutcome));

        using var scope = _app.Services.CreateScope();
        // After the manual completion is recorded, the inbox item for PR 148217 is expected to be
        // ReviewReady with this run id, High risk and one blocking finding.
        await scope.ServiceProvider.GetRequiredService<InboxWorkflowService>().RecordManualRunCompletionAsync(CatalogPullRequest, result, default);
        var item = (await _factory.Service<IInboxStore>().LoadAsync(default)).Single(candidate => candidate.PullRequestId == 148217);
        Assert.Equal((InboxItemType.ReviewReady, result.Run.Id, "High", 1), (item.Type, item.ReviewRunId, item.RiskLevel, item.BlockingCount));
    }

    [Fact]
    public async Task StubModelReviewNamesTheDiffLinesAndGetsTheirHunk()
    {
        // Port 0 lets the OS pick a free port, and the test uses HttpBaseUrl as the stub's
        // address; await using stops the stub when the test ends.
        await using var stub = await StubServer.StartAsync(new StubServerOptions(StubServer.DefaultDataDirectory) { Urls = ["http://127.0.0.1:0"] });
        // UseProvidersAsync makes the first provider the default, so this stub-backed Ollama
        // provider becomes the one in use.
        await UseProvidersAsync(Provider("Stub Ollama", GenAiProviderType.Ollama, stub.HttpBaseUrl, "llama3.1:8b"));

        var result = await GenerateAsync("Stub Ollama");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var sleep = Assert.Single(result.Review!.Findings, finding => finding.LineNumber == 19);
        Assert.Equal(CatalogPath, sleep.FilePath);
        Assert.Equal(ReviewEvidenceAvailability.ExactDiffHunk, sleep.Evidence!.Availability);
        // The snippet keeps the diff's own text, so the match includes the leading plus sign and
        // the indentation.
        Assert.Contains("+        Thread.Sleep(50);", sleep.Evidence.Snippets[0].Content);
        // The written pack refers to the finding by its backticked path and line number.
        Assert.Contains($"`{CatalogPath}` line 19", await File.ReadAllTextAsync(result.OutputFile.FilePath));
    }

    [Fact]
    public async Task RefusedAndFailedRunsAreSavedWithTheirErrorAndMarkedInTheInbox()
    {
        await using var stub = await StubServer.StartAsync(new StubServerOptions(StubServer.DefaultDataDirectory) { Urls = ["http://127.0.0.1:0"] });
        // Cloud is marked external and is first, so it becomes the default. Broken names a model
        // called no-such-model.
        await UseProvidersAsync(
            Provider("Cloud", GenAiProviderType.OpenAiCompatible, stub.HttpBaseUrl + "/v1", "qwen2.5-coder-7b-instruct", external: true),
            Provider("Broken", GenAiProviderType.Ollama, stub.HttpBaseUrl, "no-such-model"));

        // GenerateAsync always sends ConfirmExternalProvider false, so the external Cloud provider
        // is expected to be refused with a request to confirm it.
        var unconfirmed = await GenerateAsync("Cloud");
        var failed = await GenerateAsync("Broken");
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before generation starts, so this run is expected to end as
        // Cancelled.
        await cancelled.CancelAsync();
        var stopped = await GenerateAsync("Broken", cancellationToken: cancelled.Token);

        Assert.Contains("Confirm the external provider", unconfirmed.ErrorMessage);
        Assert.Contains("no-such-model", failed.ErrorMessage);
        Assert.Equal(ReviewRunStatus.Cancelled, stopped.Run.Status);
        var history = await _factory.Service<IReviewHistoryStore>().LoadRecentAsync(50, default);
        // Each refused, failed or cancelled run must be in history with the same error message its
        // result returned.
        foreach (var run in new[] { unconfirmed, failed, stopped })
        {
            Assert.False(run.IsSuccess);
            var entry = history.Single(candidate => candidate.Run.Id == run.Run.Id);
            Assert.Equal(run.ErrorMessage, entry.Run.ErrorMessage);
        }

        Assert.Equal("external_provider_not_confirmed", history.Single(entry => entry.Run.Id == unconfirmed.Run.Id).Run.ErrorCode);
        using var scope = _app.Services.CreateScope();
        // The test expects exactly one inbox item for PR 148217 even after other tests, and after
        // this call it must be ReviewFailed with the failed run's error as its reason.
        await scope.ServiceProvider.GetRequiredService<InboxWorkflowService>().RecordManualRunCompletionAsync(CatalogPullRequest, failed, default);
        var item = (await _factory.Service<IInboxStore>().LoadAsync(default)).Single(candidate => candidate.PullRequestId == 148217);
        Assert.Equal((InboxItemType.ReviewFailed, failed.ErrorMessage), (item.Type, item.FailureReason));

        var licenses = _factory.Service<ILicenseRepository>();
        // The current trial, which may be null, is kept so it can be restored afterwards.
        var trial = await licenses.GetTrialStateAsync(default);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A trial built from a date 20 days ago and today is expected to block generation with
        // TrialExpired.
        await licenses.SetTrialStateAsync(new TrialState(today.AddDays(-20), today), default);
        try
        {
            var blocked = await GenerateAsync("Broken");
            Assert.Equal(LicenseErrorCodes.TrialExpired, blocked.Run.ErrorCode);
        }
        finally
        {
            // Restoring the trial keeps later tests on the shared factory from being blocked. When
            // no trial existed before, one dated today is stored instead.
            await licenses.SetTrialStateAsync(trial ?? new TrialState(today, today), default);
        }
    }

    [Fact]
    public void ParserReadsFencedJsonAndFallsBackOnMarkdownOrPlainText()
    {
        var parser = _factory.Service<IReviewResponseParser>();
        // Model metadata, prompt metadata and profile are fixed, so only the reply text changes
        // between cases. Every parse adds its messages to the same list.
        ReviewResult Parse(string text, List<ReviewGenerationMessage> messages) => parser.Parse(
            new ReviewModelResponse(true, text, null, null, "Stub", "m", "stop", TimeSpan.Zero, new Dictionary<string, string>()),
            Context(), _factory.Service<IReviewProfileCatalog>().GetDefaultProfile(),
            new ReviewModelMetadata("Stub", "Ollama", "m", null, null, null, "stop", TimeSpan.Zero),
            new ReviewPromptMetadata("v", 1, 0, 10, false, false, DateTimeOffset.UtcNow, []), messages);
        var messages = new List<ReviewGenerationMessage>();

        // The JSON sits in a fence after some prose, and lineNumber arrives as the string "18",
        // which must be read as the number 18.
        var json = Parse("Here is the review:\n```json\n{\"summary\":{\"overview\":\"Fine.\"},\"riskLevel\":\"medium\",\"findings\":[{\"filePath\":\"a.cs\",\"lineNumber\":\"18\"}]}\n```", messages);
        // These are Markdown headings with the risk level in bold, which must be read as Low.
        var markdown = Parse("## Summary\nThe change looks safe.\n\n## Risk Level\n**Low**\n", messages);
        // This text is neither JSON nor sectioned Markdown, so all of it becomes the overview.
        var plain = Parse("I could not produce a structured review.", messages);

        Assert.Equal((ReviewParseOutcome.StructuredJson, ReviewRiskLevel.Medium, 18), (json.ParseOutcome, json.RiskLevel, json.Findings.Single().LineNumber));
        Assert.Equal((ReviewParseOutcome.StructuredMarkdown, "The change looks safe.", ReviewRiskLevel.Low), (markdown.ParseOutcome, markdown.Summary.Overview, markdown.RiskLevel));
        Assert.Equal((ReviewParseOutcome.Fallback, "I could not produce a structured review."), (plain.ParseOutcome, plain.Summary.Overview));
        Assert.Empty(plain.Findings);
        // The Markdown and plain replies each add one response_not_json message and the fenced
        // JSON adds none, which gives 2.
        Assert.Equal(2, messages.Count(message => message.Code == "response_not_json"));
    }

    [Fact]
    public async Task EvidenceIsTheHunkHoldingTheLineOrTheNearestOneOrSaysWhyNot()
    {
        var review = new ReviewResult(new ReviewSummary("", "", ""), ReviewRiskLevel.Low, [],
            [Finding("F-1", CatalogPath, 18), Finding("F-2", CatalogPath, 24), Finding("F-3", CatalogPath, 60), Finding("F-4", "src/Other.cs", 3)],
            [], [], [], [], new ReviewModelMetadata("p", "t", "m", null, null, null, null, TimeSpan.Zero),
            new ReviewPromptMetadata("v", 1, 0, 10, false, false, DateTimeOffset.UtcNow, []));

        var attached = await _factory.Service<IFindingEvidenceService>().AttachEvidenceAsync(review, Context(), FindingEvidenceOptions.Default, default);

        var evidence = attached.Findings.Select(finding => finding.Evidence!).ToArray();
        Assert.Equal(
            [ReviewEvidenceAvailability.ExactDiffHunk, ReviewEvidenceAvailability.NearbyDiffHunk, ReviewEvidenceAvailability.MetadataOnly, ReviewEvidenceAvailability.Unavailable],
            evidence.Select(item => item.Availability));
        // The header "@@ -12,5 +12,9 @@" is 17 characters long, so the slice compares just that
        // part of the reference.
        Assert.Equal("@@ -12,5 +12,9 @@", evidence[0].HunkReference[..17]);
        // Exact evidence covers the hunk's whole new range, from 12 to 12 + 9 - 1 = 20.
        Assert.Equal((12, 20), (evidence[0].StartLine, evidence[0].EndLine));
        Assert.Contains("+        await cache.SetAsync(sku, item, TimeSpan.FromHours(24), cancellationToken);", evidence[0].Snippets.Single().Content);
        // The finding in src/Other.cs gets no evidence and marks its file as unknown to the
        // context.
        Assert.Equal(ReviewFindingContextStatus.UnknownFile, evidence[3].ContextStatus);
    }

    [Fact]
    public async Task LeavingTheProgressPageWhileTheReviewWaitsForItsTurnCancelsIt()
    {
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        await UseProvidersAsync(MockProvider());
        await _factory.UseAzureDevOpsStubAsync(stub, settings => settings);
        var coordinator = _app.Services.GetRequiredService<IReviewExecutionCoordinator>();
        var history = _app.Services.GetRequiredService<IReviewHistoryStore>();
        // The history count is taken before the page runs, to show afterwards that the cancelled
        // review saved nothing.
        var before = (await history.LoadRecentAsync(250, default)).Count;
        // Holding an execution slot makes the page's review wait its turn.
        var otherReview = await coordinator.AcquireAsync(ReviewTrigger.Manual, default);
        // Disposing the bUnit renderer at the end of this block is how the test leaves the page.
        await using (var components = _app.Services.Components())
        {
            var page = components.Render<ReviewInProgress>(parameters => parameters.Add(p => p.PullRequestId, 148217));
            // Waits up to 30 seconds for the secondary button to lose its disabled attribute
            // before leaving the page.
            page.WaitForAssertion(() => Assert.False(page.Find("button.btn-secondary").HasAttribute("disabled")), TimeSpan.FromSeconds(30));
        }

        otherReview.Dispose();
        // After the held slot is released, a new acquire must succeed within 30 seconds, showing
        // the page's review no longer has a claim on the slot.
        using var next = await coordinator.AcquireAsync(ReviewTrigger.Manual, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        // An unchanged count means the cancelled review left no history entry.
        Assert.Equal(before, (await history.LoadRecentAsync(250, default)).Count);
    }

    /// <summary>
    /// Each call runs in a new scope with the general-csharp profile, a refreshed context and
    /// prompt metadata, and never confirms an external provider.
    /// </summary>
    private async Task<ReviewGenerationResult> GenerateAsync(string provider, IProgress<ReviewGenerationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var scope = _app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IReviewOrchestrator>().GenerateReviewAsync(
            new ReviewGenerationRequest(CatalogPullRequest, provider, "general-csharp", RefreshContext: true, IncludePromptMetadata: true, ConfirmExternalProvider: false, Progress: progress),
            cancellationToken);
    }

    private async Task<string> UseProvidersAsync(params GenAiProviderSettings[] providers)
    {
        // Packs go under the factory's temp folder, which is created first and returned for path
        // checks.
        var packs = Path.Combine(_factory.DataDirectory, "packs");
        Directory.CreateDirectory(packs);
        // Saves through the derived host. The list given replaces all configured providers, and
        // the first one becomes the default.
        await _app.Services.UpdateSettingsAsync(settings => settings with
        {
            GenAi = new GenAiSettings(providers[0].Name, providers),
            Output = settings.Output with { Folder = packs }
        });
        return packs;
    }

    private static GenAiProviderSettings MockProvider()
        => RadarSettingsDefaults.Create().GenAi.Providers.Single(provider => provider.Type == GenAiProviderType.Mock);

    private static GenAiProviderSettings Provider(string name, GenAiProviderType type, string? baseUrl, string model, bool external = false)
        => new(name, type, baseUrl, model, null, null, 8192, 2048, 0.1m, 30, external, true, false, new Dictionary<string, string>());

    private static ReviewFinding Finding(string id, string path, int line)
        => new(id, "Major", "Medium", "Bug", path, line, null, "Explanation.", "Comment.", true, false);

    private static PullRequestReviewContext Context()
    {
        // A single edited code file carries the catalog diff in diff mode, and both the parser
        // test and the evidence test resolve findings against it.
        var file = new FileChangeContext(CatalogPath, CatalogPath, "edit", FileChangeClassification.Code, FileContentMode.Diff, CatalogDiff, 5, 1, CatalogDiff.Length, true, null, null, false, null);
        var details = new PullRequestDetails(new PullRequestRef("contoso", "Radar", "repo-1", "catalog-service", 148217, PullRequestProviderSource.Mock), "Cache catalog SKU lookups",
            null, "Priya Shah", "feature/cache", "main", DateTimeOffset.UtcNow, null, "active", null, null, true, []);
        return new PullRequestReviewContext(details, [], [], 1, null, [file], [],
            new ReviewContextMetrics(1, 1, 0, 0, 1, CatalogDiff.Length, 0, 5, 1, false, false, "Small"), [], DateTimeOffset.UtcNow);
    }

    /// <summary>Serves the catalog pull request for the Mock source (the Mock review answers PR 148217 with catalog findings).</summary>
    private sealed class CatalogContextClient : IPullRequestContextClient
    {
        public PullRequestProviderSource Source => PullRequestProviderSource.Mock;

        public Task<PullRequestDetails> GetPullRequestDetailsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken)
            => Task.FromResult(Context().Details with { Ref = pullRequest });

        public Task<IReadOnlyList<CommitSummary>> GetPullRequestCommitsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<CommitSummary>>([new CommitSummary("abcdef1234", "abcdef12", "Cache SKU lookups", "Priya Shah", null, null)]);

        public Task<IReadOnlyList<PullRequestIterationSummary>> GetPullRequestIterationsAsync(PullRequestRef pullRequest, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<PullRequestIterationSummary>>([new PullRequestIterationSummary(1, "Head", "push", null, "abcdef1234", "0123456789", ["abcdef1234"])]);

        public Task<IReadOnlyList<RawFileChange>> GetPullRequestIterationChangesAsync(PullRequestRef pullRequest, int iterationId, int? compareToIterationId, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<RawFileChange>>([new RawFileChange(null, null, CatalogPath, null, "edit", null, new FileContentMetadata(null, null, null), false, CatalogDiff, 5, 1)]);

        public Task<FileContentFetchResult> TryGetFileContentAsync(PullRequestRef pullRequest, RawFileChange change, CancellationToken cancellationToken)
            => Task.FromResult(FileContentFetchResult.Unavailable("Not used."));
    }
}
