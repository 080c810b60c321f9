using System.Text.RegularExpressions;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Diagnostics;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;

namespace Radar.Tests;

public sealed class AuthorOpinionHistoryTests
{
    private static readonly AuthorOpinionHistoryFilter All = new(null, null, null, null, null, null, null, null, null, 250, AuthorOpinionHistorySort.NewestFirst);

    [Fact]
    public async Task QueryFiltersAndSortsTheSavedOpinionsAndThePageCountsThem()
    {
        using var factory = new RadarAppFactory();
        var pack = Path.Combine(factory.DataDirectory, "a.md");
        await File.WriteAllTextAsync(pack, "# Opinion");
        await SaveAsync(factory,
            Entry("a", 7, "Api", "Mock", AuthorOpinionRunStatus.Completed, AuthorOpinionReadiness.NeedsAttentionBeforeReview, AuthorOpinionFocus.RiskFirst, 3, pack),
            Entry("b", 7, "Api", "Mock", AuthorOpinionRunStatus.Completed, AuthorOpinionReadiness.LooksReadyForHumanReview, AuthorOpinionFocus.Balanced, 2, pack + ".gone"),
            Entry("c", 9, "Web", "Broken", AuthorOpinionRunStatus.Failed, AuthorOpinionReadiness.InsufficientContext, AuthorOpinionFocus.Balanced, 1, null));
        var query = factory.Service<IAuthorOpinionHistoryQueryService>();
        async Task<string> Ids(AuthorOpinionHistoryFilter filter) => string.Join(",", (await query.QueryAsync(filter, default)).Select(item => item.OpinionId));

        var all = await query.QueryAsync(All, default);
        Assert.Equal([ReviewFileAvailability.NotGenerated, ReviewFileAvailability.Missing, ReviewFileAvailability.Available], all.Select(item => item.FileAvailability));
        Assert.Equal("c,b,a", await Ids(All));
        Assert.Equal("a,b,c", await Ids(All with { Sort = AuthorOpinionHistorySort.OldestFirst }));
        Assert.Equal("b,a,c", await Ids(All with { Sort = AuthorOpinionHistorySort.ReadinessThenNewest }));
        Assert.Equal("c", await Ids(All with { RepositoryName = "web" }));
        Assert.Equal("b,a", await Ids(All with { PullRequestId = 7 }));
        Assert.Equal("a", await Ids(All with { Readiness = AuthorOpinionReadiness.NeedsAttentionBeforeReview }));
        Assert.Equal("c,b", await Ids(All with { Focus = AuthorOpinionFocus.Balanced }));
        Assert.Equal("c", await Ids(All with { Status = AuthorOpinionRunStatus.Failed, ProviderName = "broken" }));
        Assert.Equal("a", await Ids(All with { FileAvailable = true }));
        Assert.Equal("c,b", await Ids(All with { FileAvailable = false }));
        Assert.Equal("c", await Ids(All with { SearchText = "#9" }));
        Assert.Equal("c", await Ids(All with { Limit = 1 }));
        Assert.Equal(["b", "a"], (await query.QueryForPullRequestAsync(Ref("Api", 7), 10, default)).Select(item => item.OpinionId));

        var html = await factory.CreateClient().GetStringAsync("/author-opinions");
        Assert.Matches(@"Total opinions</small>\s*<strong>3<", html);
        Assert.Matches(@"Needs work before review</small>\s*<strong>1</strong>\s*<small>1 needs attention<", html);
        Assert.Matches(@"Failed or cancelled</small>\s*<strong>1<", html);
        Assert.Equal(3, Regex.Matches(html, ">Preview<").Count);
    }

    [Fact]
    public async Task RerunKeepsProviderDepthAndFocusAndAsksToConfirmAnExternalProvider()
    {
        using var factory = new RadarAppFactory();
        var settingsService = factory.Service<ISettingsService>();
        var settings = await settingsService.LoadAsync();
        var cloud = new GenAiProviderSettings("Cloud", GenAiProviderType.OpenAiCompatible, "https://models.example.com/v1", "m", null, null, 8192, 2048, 0.1m, 30, true, true, false, new Dictionary<string, string>());
        Assert.True((await settingsService.SaveAsync(settings with { GenAi = settings.GenAi with { Providers = [.. settings.GenAi.Providers, cloud] } })).Succeeded);
        var mock = settings.GenAi.Providers.Single(provider => provider.Type == GenAiProviderType.Mock).Name;
        await SaveAsync(factory,
            Entry("local", 7, "Api", mock, AuthorOpinionRunStatus.Completed, AuthorOpinionReadiness.LooksReadyForHumanReview, AuthorOpinionFocus.AuthorPolish, 2, null),
            Entry("cloud", 9, "Web", "Cloud", AuthorOpinionRunStatus.Failed, AuthorOpinionReadiness.InsufficientContext, AuthorOpinionFocus.ReleaseReadiness, 1, null));
        var rerun = factory.Service<IAuthorOpinionRerunService>();

        var local = await rerun.CreateRerunRequestAsync("local", default);
        var external = await rerun.CreateRerunRequestAsync("cloud", default);

        Assert.Equal((7, mock, ReviewDepth.Deep, AuthorOpinionFocus.AuthorPolish, false), (local!.PullRequest.PullRequestId, local.ProviderName, local.Depth, local.Focus, local.RequireExternalProviderConfirmation));
        Assert.Equal((9, "Cloud", AuthorOpinionFocus.ReleaseReadiness, true), (external!.PullRequest.PullRequestId, external.ProviderName, external.Focus, external.RequireExternalProviderConfirmation));
        Assert.Null(await rerun.CreateRerunRequestAsync("no-such-opinion", default));
    }

    [Fact]
    public async Task DamagedHistoryFileShowsItsNoticeUntilDismissed()
    {
        using var factory = new RadarAppFactory();
        await File.WriteAllTextAsync(Path.Combine(factory.DataDirectory, "author-opinion-history.json"), "{ not json");
        var client = factory.CreateClient();

        var html = await client.GetStringAsync("/author-opinions");

        Assert.Contains("<strong>HIST-1703</strong>", html);
        Assert.Contains(">Dismiss<", html);
        var notifier = factory.Service<IStoreCorruptionNotifier>();
        Assert.Equal("HIST-1703", notifier.GetActiveNotices("author-opinion-history").Single().Code);
        notifier.Dismiss("author-opinion-history");
        Assert.DoesNotContain("HIST-1703", await client.GetStringAsync("/author-opinions"));
    }

    private static async Task SaveAsync(RadarAppFactory factory, params AuthorOpinionHistoryEntry[] entries)
    {
        foreach (var entry in entries)
        {
            await factory.Service<IAuthorOpinionHistoryStore>().SaveAsync(entry, default);
        }
    }

    private static PullRequestRef Ref(string repository, int pullRequestId)
        => new("https://dev.example.com/org", "Shop", repository.ToLowerInvariant(), repository, pullRequestId, PullRequestProviderSource.AzureDevOps);

    private static AuthorOpinionHistoryEntry Entry(string id, int pullRequestId, string repository, string provider, AuthorOpinionRunStatus status,
        AuthorOpinionReadiness readiness, AuthorOpinionFocus focus, int hoursAgo, string? file) => new(
        id, string.Empty, Ref(repository, pullRequestId),
        $"Change {pullRequestId}", repository, pullRequestId, "Ada", "AzureDevOps", provider, "Mock", "mock-model", false, focus, ReviewDepth.Deep, readiness,
        new AuthorOpinionRecommendationCounts(1, 0, 2), status, DateTimeOffset.UtcNow.AddHours(-hoursAgo), null, null, 3, 0, false, file,
        null, status == AuthorOpinionRunStatus.Failed ? "The model did not answer." : null, DateTimeOffset.UtcNow);
}
