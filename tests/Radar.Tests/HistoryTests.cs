/*
 * Covers review history and the inbox. Runs saved through the history store are read back through
 * the query service with filters, sorts and output-file availability. A manual run completion
 * becomes a single inbox item, and the next run for the same pull request replaces it. The
 * rendered inbox and history pages show those runs, or their empty states. Each test builds its
 * own RadarAppFactory, so its data directory and stored history start empty. The Run, Entry and
 * Result helpers build the records.
 */
using Microsoft.Extensions.DependencyInjection;
using Radar.Application.Monitoring;
using Radar.Domain.Inbox;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;

namespace Radar.Tests;

public sealed class HistoryTests
{
    /// <summary>
    /// Captured once, so every run in a test is timed against the same instant and the relative
    /// offsets below stay exact.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public async Task HistoryQueryFiltersSortsAndTellsPackAvailability()
    {
        await using var factory = new RadarAppFactory();
        var pack = Path.Combine(factory.DataDirectory, "pack.md");
        await File.WriteAllTextAsync(pack, "# Review");
        var store = factory.Service<IReviewHistoryStore>();
        // Three runs are saved. Old is alpha, three hours ago, with output pointing to a file
        // never written. Failed is beta, two hours ago, with no output path. New is alpha, one
        // hour ago, with output set to the pack written above.
        await store.SaveAsync(Entry(Run("old", "alpha", ReviewRunStatus.Completed, Now.AddHours(-3), Path.Combine(factory.DataDirectory, "gone.md"))), default);
        await store.SaveAsync(Entry(Run("failed", "beta", ReviewRunStatus.Failed, Now.AddHours(-2), "")), default);
        await store.SaveAsync(Entry(Run("new", "alpha", ReviewRunStatus.Completed, Now.AddHours(-1), pack)), default);
        var query = factory.Service<IReviewHistoryQueryService>();

        async Task<string[]> Ids(ReviewHistoryFilter filter) => (await query.QueryAsync(filter, default)).Select(item => item.ReviewRunId).ToArray();

        Assert.Equal(["new", "failed", "old"], await Ids(new ReviewHistoryFilter()));
        Assert.Equal(["old", "failed", "new"], await Ids(new ReviewHistoryFilter(Sort: ReviewHistorySort.OldestFirst)));
        // Repository first, then newest within it: alpha gives new before old, then beta gives
        // failed. SearchText BETA matching repository beta shows the search ignores case.
        // StartedTo at two and a half hours ago keeps only old, which started three hours ago.
        Assert.Equal(["new", "old", "failed"], await Ids(new ReviewHistoryFilter(Sort: ReviewHistorySort.RepositoryThenNewest)));
        Assert.Equal(["failed"], await Ids(new ReviewHistoryFilter(Status: ReviewRunStatus.Failed)));
        Assert.Equal(["failed"], await Ids(new ReviewHistoryFilter(SearchText: "BETA")));
        Assert.Equal(["new"], await Ids(new ReviewHistoryFilter(OnlyWithAvailableFiles: true)));
        Assert.Equal(["old"], await Ids(new ReviewHistoryFilter(StartedTo: Now.AddHours(-2.5))));
        var availability = (await query.QueryAsync(new ReviewHistoryFilter(), default)).Select(item => item.FileAvailability);
        // In newest-first order: new's file exists (Available), failed has an empty path
        // (NotGenerated) and old's file is absent (Missing).
        Assert.Equal([ReviewFileAvailability.Available, ReviewFileAvailability.NotGenerated, ReviewFileAvailability.Missing], availability);
    }

    [Fact]
    public async Task ACompletedRunIsAnInboxItemReplacedByTheNextRunAndBothPagesListIt()
    {
        await using var factory = new RadarAppFactory();
        var pullRequest = new PullRequestSummary("contoso", "Radar", "repo-alpha", "alpha", 7, "Tidy the cache", "Priya Shah", "priya",
            "feature/cache", "main", Now, null, [], 1, "Small", "active", "https://example.invalid/pr/7", PullRequestProviderSource.AzureDevOps);
        var completed = Run("run-ok", "alpha", ReviewRunStatus.Completed, Now.AddMinutes(-5), "");
        var failed = Run("run-bad", "alpha", ReviewRunStatus.Failed, Now, "");
        await factory.Service<IReviewHistoryStore>().SaveAsync(Entry(completed), default);
        await factory.Service<IReviewHistoryStore>().SaveAsync(Entry(failed), default);

        using (var scope = factory.Services.CreateScope())
        {
            var inbox = scope.ServiceProvider.GetRequiredService<InboxWorkflowService>();
            await inbox.RecordManualRunCompletionAsync(pullRequest, Result(completed, true), default);
            var ready = Assert.Single(await factory.Service<IInboxStore>().LoadAsync(default));
            Assert.Equal((InboxItemType.ReviewReady, "run-ok", "mock-reviewer", null), (ready.Type, ready.ReviewRunId, ready.ModelName, ready.FailureReason));

            // A second completion for the same pull request replaces the inbox item instead of
            // adding one, and the new item keeps the first item's CreatedAt.
            await inbox.RecordManualRunCompletionAsync(pullRequest, Result(failed, false), default);
            var replaced = Assert.Single(await factory.Service<IInboxStore>().LoadAsync(default));
            Assert.Equal((InboxItemType.ReviewFailed, "run-bad", "Model not found", ready.CreatedAt), (replaced.Type, replaced.ReviewRunId, replaced.FailureReason, replaced.CreatedAt));
        }

        var client = factory.CreateClient();
        var inboxHtml = await client.GetStringAsync("/");
        foreach (var text in new[] { "Review failed", "Model not found", "href=\"reviews/run-bad\"", "href=\"pull-requests/7\"", "Tidy the cache" })
        {
            Assert.Contains(text, inboxHtml);
        }

        var historyHtml = await client.GetStringAsync("/reviews");
        var (bad, ok) = (historyHtml.IndexOf("reviews/run-bad", StringComparison.Ordinal), historyHtml.IndexOf("reviews/run-ok", StringComparison.Ordinal));
        // IndexOf returns -1 when the text is absent, so bad > 0 proves run-bad is present.
        // Run-bad started five minutes after run-ok, so it must appear before it.
        Assert.True(bad > 0 && ok > bad, "newest first");
        Assert.Contains("status-bad\">Failed", historyHtml);
    }

    [Fact]
    public async Task AFreshDataFolderShowsTheEmptyStates()
    {
        await using var factory = new RadarAppFactory();
        var client = factory.CreateClient();

        foreach (var path in new[] { "/", "/reviews" })
        {
            var html = await client.GetStringAsync(path);
            Assert.Contains("No reviews yet", html);
            Assert.Contains("href=\"pull-requests\"", html);
        }
    }

    /// <summary>
    /// Failed runs get error code MODEL-404 and message Model not found, which the inbox later
    /// shows as the failure reason. Other statuses get nulls. Every run finishes two seconds after
    /// it starts.
    /// </summary>
    private static ReviewRun Run(string id, string repository, ReviewRunStatus status, DateTimeOffset startedAt, string outputFilePath)
        => new(id, new PullRequestRef("contoso", "Radar", "repo-" + repository, repository, 7), "Tidy the cache", repository, 7, "Mock", "Mock", "mock-reviewer", "default",
            status, startedAt, startedAt.AddSeconds(2), TimeSpan.FromSeconds(2), false, outputFilePath,
            status == ReviewRunStatus.Failed ? "MODEL-404" : null, status == ReviewRunStatus.Failed ? "Model not found" : null);

    private static ReviewHistoryEntry Entry(ReviewRun run) => new(run, 1, 0, false, run.StartedAt);

    private static ReviewGenerationResult Result(ReviewRun run, bool success)
        => new(success, run, null, new ReviewOutputFile(run.OutputFilePath, "", 0, Now), [], run.ErrorMessage ?? "");
}
