/*
 * Saves a finished review through the app's own renderer, output writer and history store, then
 * checks what the preview service, the comment draft service and the /reviews/{id} page build from
 * it. SaveReviewAsync fixes the data: one catalog finding with exact evidence, one finding on a
 * configuration file whose comment holds secret-like text, one question, and a summary containing
 * a script tag. A unique run id lets each test save its own run into the shared factory.
 */
using Radar.Domain.Comments;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Tests;

public sealed class ReviewPreviewTests : IClassFixture<RadarAppFactory>
{
    private readonly RadarAppFactory _factory;

    public ReviewPreviewTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task PreviewOfASavedRunShowsThePackFindingsEvidenceQuestionsAndDrafts()
    {
        // The id passed in is only a prefix, because SaveReviewAsync adds a random suffix.
        var run = await SaveReviewAsync(_factory, "preview-ok");

        var preview = await _factory.Service<IReviewPreviewService>().LoadAsync(run.Id);

        Assert.True(preview.IsFound);
        Assert.Equal(ReviewFileAvailability.Available, preview.Preview!.FileAvailability);
        Assert.Contains(preview.Preview.Sections, section => section is { Heading: "Findings", Level: 2 });
        // The summary contains a script tag, so the rendered HTML must hold its escaped form and
        // never the raw tag.
        Assert.Contains("&lt;script&gt;", preview.Preview.RenderedHtml);
        Assert.DoesNotContain("<script>", preview.Preview.RenderedHtml);

        // The client sends requests to the in-memory test server, so this returns the page as the
        // app renders it.
        var html = await _factory.CreateClient().GetStringAsync($"/reviews/{run.Id}");
        foreach (var text in new[] { "F-1: Performance", "Cache entries never expire", "How is the cache invalidated?", "cache.SetAsync", "Please add an expiry", "Available", "Re-run review" })
        {
            Assert.Contains(text, html);
        }

        // The page must not carry the summary's script through unescaped either.
        Assert.DoesNotContain("<script>alert", html);
    }

    [Fact]
    public async Task DraftsComeFromFindingsAndQuestionsWithTheirSafetyFacts()
    {
        var run = await SaveReviewAsync(_factory, "preview-drafts");

        // A default filter is expected to return drafts for every finding and question.
        var drafts = (await _factory.Service<ICommentDraftService>().LoadAsync(run.Id, new CommentDraftFilter())).Drafts;

        var finding = Assert.Single(drafts, draft => draft.SourceFindingId == "F-1");
        Assert.Equal((CommentDraftKind.Finding, CatalogFile, 16), (finding.Kind, finding.FilePath, finding.LineNumber));
        Assert.StartsWith("Please add an expiry", finding.Body);
        // The catalog file has both a file note marked true and evidence at DeepReviewed coverage,
        // and its draft is expected to report deep review and be postable.
        Assert.True(finding.SafetyMetadata.WasFileDeeplyReviewed);
        Assert.True(finding.IsPostable);

        var leaky = Assert.Single(drafts, draft => draft.SourceFindingId == "F-2");
        // F-2 targets appsettings.json, whose file note is marked false with a reason. Its comment
        // text is expected to be flagged as a potential secret, which blocks posting.
        Assert.True(leaky.SafetyMetadata is { ContainsPotentialSecret: true, ReferencesExcludedFile: true });
        Assert.Contains(leaky.Messages, message => message.Code == "POTENTIAL-SECRET");
        Assert.False(leaky.IsPostable);

        // Q-1 is the only question, so exactly one question draft is expected, with the question's
        // text as its body.
        var question = Assert.Single(drafts, draft => draft.Kind == CommentDraftKind.Question);
        Assert.Equal(("Q-1", "How is the cache invalidated?"), (question.SourceQuestionId, question.Body));
    }

    [Fact]
    public async Task AMissingPackShowsAsMissingAndAnUnknownRunAsNotFound()
    {
        var run = await SaveReviewAsync(_factory, "preview-missing");
        // Deleting the pack leaves the history entry in place, so the run is still found but its
        // file is reported missing.
        File.Delete(run.OutputFilePath);

        var preview = await _factory.Service<IReviewPreviewService>().LoadAsync(run.Id);

        Assert.Equal(ReviewFileAvailability.Missing, preview.Preview!.FileAvailability);
        Assert.Contains(preview.Messages, message => message.Code == "PACK-MISSING");
        var html = await _factory.CreateClient().GetStringAsync($"/reviews/{run.Id}");
        Assert.Contains("Missing", html);
        // Findings still appear because they come from the result saved in history, not from the
        // deleted pack.
        Assert.Contains("Cache entries never expire", html);
        // An id with no history entry renders the not-found page instead of failing.
        Assert.Contains("Review not found", await _factory.CreateClient().GetStringAsync("/reviews/no-such-run"));
    }

    /// <summary>
    /// This is the same path as CatalogPath in ReviewGenerationTests.
    /// </summary>
    internal const string CatalogFile = "src/Catalog/Services/CatalogLookupService.cs";
    internal const string CatalogRepositoryId = "3d2c1b0a-9f8e-4d7c-a6b5-4e3f2a1b0c9d";

    /// <summary>Renders, writes and records a review of the stub's catalog PR through the app's own services.</summary>
    internal static async Task<ReviewRun> SaveReviewAsync(RadarAppFactory factory, string id)
    {
        // Packs are written under the factory's temp folder.
        await factory.Services.UpdateSettingsAsync(settings => settings with { Output = settings.Output with { Folder = Path.Combine(factory.DataDirectory, "packs") } });

        // Organization and project come from the saved Azure DevOps settings, as for a PR listed by name.
        var pullRequest = new PullRequestRef("contoso", "", CatalogRepositoryId, "catalog-service", 148217);
        var evidence = new ReviewFindingEvidence(
            ReviewEvidenceAvailability.ExactDiffHunk, ReviewEvidenceSource.Stage3Diff, ReviewEvidenceConfidence.High, CatalogFile, 16, 18, "@@ -12,5 +12,9 @@",
            [new ReviewEvidenceSnippet("s1", "csharp", CatalogFile, null, 16, 18, "await cache.SetAsync(key, json, cancellationToken);", ReviewEvidenceSnippetKind.AddedLines, false, false)],
            "The cache write.", "Entries stay forever.", [], false, false, ReviewFindingContextStatus.Verified, ReviewCoverageLevel.DeepReviewed);
        var result = new ReviewResult(
            new ReviewSummary("Adds a cache. <script>alert(1)</script>", "Faster lookups", "Check expiry"),
            ReviewRiskLevel.High,
            ["Cache expiry"],
            [
                new ReviewFinding("F-1", "Major", "High", "Performance", CatalogFile, 16, null, "Cache entries never expire.", "Please add an expiry to the cache entry.", true, false, evidence),
                new ReviewFinding("F-2", "Minor", "Medium", "Security", "appsettings.json", 3, null, "A password is committed.", "Remove password=Hunter2Hunter2 from appsettings.json.", true, false)
            ],
            [],
            [new ReviewQuestion("Q-1", "How is the cache invalidated?", CatalogFile, 16, "No eviction is visible.")],
            [new ReviewFileNote(CatalogFile, "Adds the cache.", [], true, null), new ReviewFileNote("appsettings.json", "", [], false, "Configuration")],
            [],
            new ReviewModelMetadata("Mock", "Mock", "mock-reviewer", 10, 20, 30, "stop", TimeSpan.FromSeconds(1)),
            new ReviewPromptMetadata("test", 1, 1, 100, false, false, DateTimeOffset.UtcNow, []));
        // The run starts with an empty output path, which is filled in once the writer reports
        // where the pack was written.
        var run = new ReviewRun(id, pullRequest, "Cache catalog SKU lookups", "catalog-service", 148217, "Mock", "Mock", "mock-reviewer", "default",
            ReviewRunStatus.Completed, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, TimeSpan.FromSeconds(1), false, "", null, null);
        var details = new PullRequestDetails(pullRequest, run.PullRequestTitle, null, "Priya", "feature/cache", "main", DateTimeOffset.UtcNow, null, "active", null, null, true, []);
        var context = new PullRequestReviewContext(details, [], [], null, null, [], [], new ReviewContextMetrics(1, 1, 0, 0, 0, 100, 0, null, null, false, false, "Small"), [], DateTimeOffset.UtcNow);

        // The Markdown is rendered and written before the id gets its suffix, so the pack is
        // produced for the unsuffixed run.
        var markdown = factory.Service<IReviewMarkdownRenderer>().Render(result, context, run, includePromptMetadata: true);
        var file = await factory.Service<IReviewOutputWriter>().WriteAsync(markdown, context, run, factory.Service<IReviewProfileCatalog>().GetDefaultProfile(), default);
        // A six-character hex suffix from a new Guid keeps runs apart when tests reuse a prefix on
        // the shared factory.
        run = run with { Id = id + "-" + Guid.NewGuid().ToString("N")[..6], OutputFilePath = file.FilePath };
        // The full result is saved with the run, which lets the preview and drafts show findings
        // even after the pack file is gone.
        await factory.Service<IReviewHistoryStore>().SaveAsync(new ReviewHistoryEntry(run, 1, 1, false, DateTimeOffset.UtcNow, null, result, ReviewParseOutcome.StructuredJson), default);
        return run;
    }
}
