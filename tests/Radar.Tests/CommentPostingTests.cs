/*
 * Tests the comment-posting workflow end to end against the shared app factory and, where needed,
 * an Azure DevOps stub server. Each test first stores the posting switch through ConfigureAsync,
 * then gets a saved draft from SavedDraftAsync and a scoped workflow service. It then checks the
 * plan and post results built by Request. The first test also reads the stub's threads over HTTP
 * to confirm the post really landed.
 */
extern alias stubs;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Radar.Domain.Comments;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;
using stubs::Radar.Stubs;

namespace Radar.Tests;

/// <summary>
/// One RadarAppFactory is shared by every test here, so settings saved by one test remain for the
/// next; each test therefore stores its own posting state before depending on it.
/// </summary>
public sealed class CommentPostingTests : IClassFixture<RadarAppFactory>
{
    private readonly RadarAppFactory _factory;

    public CommentPostingTests(RadarAppFactory factory) => _factory = factory;

    [Fact]
    public async Task AConfirmedPostCreatesAThreadOnTheStubAndPostingItAgainIsPrevented()
    {
        // The stub is disposed when the test ends, and the factory settings still point at its
        // address afterwards.
        await using var stub = await StubServer.StartAsync(StubServer.DefaultDataDirectory);
        await ConfigureAsync(stub, postingEnabled: true);
        var (run, draft) = await SavedDraftAsync("posting-ok");
        using var scope = _factory.Services.CreateScope();
        var workflow = scope.ServiceProvider.GetRequiredService<ICommentPostingWorkflowService>();

        // An unconfirmed plan posts nothing but still reports eligibility, the resolved target and
        // the preview, and flags that final confirmation is required.
        var plan = await workflow.BuildPlanAsync(Request(run, draft, confirmed: false), [draft]);
        var item = Assert.Single(plan.Items);
        Assert.True(plan.RequiresFinalConfirmation);
        Assert.True(item.IsEligible);
        Assert.Equal((CommentPostingTargetKind.LineLevel, ReviewPreviewTests.CatalogFile, 16), (item.Target.Kind, item.Target.FilePath, item.Target.LineNumber));
        Assert.Contains("AI-assisted", item.PreviewText);

        var posted = Assert.Single((await workflow.PostAsync(Request(run, draft, confirmed: true), [draft], default)).Items);
        Assert.Equal(CommentPostingStatus.Posted, posted.Status);
        Assert.Contains("discussionId=", posted.PostedComment!.WebUrl);

        using var http = new HttpClient();
        // Basic authentication with an empty user name and the token as password is base64 of ":"
        // followed by the token.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(":" + stub.AzureDevOpsPersonalAccessToken)));
        // The threads are read straight from the stub, so these assertions check what the stub
        // stored rather than what the workflow reports.
        var threads = await http.GetStringAsync($"{stub.AzureDevOpsOrganizationUrl}/{stub.AzureDevOpsProject}/_apis/git/repositories/{ReviewPreviewTests.CatalogRepositoryId}/pullRequests/148217/threads?api-version=7.1");
        Assert.Contains("Please add an expiry", threads);
        Assert.Contains("/" + ReviewPreviewTests.CatalogFile, threads);

        // Once posted, the same draft is flagged as a duplicate in a new plan, and a second
        // confirmed post reports DuplicatePrevented instead of posting again.
        Assert.True(Assert.Single((await workflow.BuildPlanAsync(Request(run, draft, confirmed: false), [draft])).Items).IsDuplicate);
        var again = Assert.Single((await workflow.PostAsync(Request(run, draft, confirmed: true), [draft], default)).Items);
        Assert.Equal(CommentPostingStatus.DuplicatePrevented, again.Status);
    }

    [Fact]
    public async Task NothingIsPostedWhilePostingIsOffOrWithoutTheConfirmations()
    {
        var (run, draft) = await SavedDraftAsync("posting-refused");
        using var scope = _factory.Services.CreateScope();
        var workflow = scope.ServiceProvider.GetRequiredService<ICommentPostingWorkflowService>();

        await ConfigureAsync(null, postingEnabled: false);
        // Even a fully confirmed request gives an ineligible item while posting is switched off.
        var disabled = await workflow.BuildPlanAsync(Request(run, draft, confirmed: true), [draft]);
        Assert.False(Assert.Single(disabled.Items).IsEligible);
        Assert.Contains(disabled.Messages, message => message.Code == "POSTING-DISABLED");

        await ConfigureAsync(null, postingEnabled: true);
        // With posting on, an unconfirmed request is blocked at post time, not just at planning.
        var refused = await workflow.PostAsync(Request(run, draft, confirmed: false), [draft], default);
        Assert.Equal(CommentPostingStatus.Blocked, Assert.Single(refused.Items).Status);
        Assert.Contains(refused.Messages, message => message.Code == "CONFIRMATION-REQUIRED");
        Assert.False(refused.IsSuccess);
    }

    [Fact]
    public async Task GitHubPullRequestsSayPostingIsNotSupported()
    {
        await ConfigureAsync(null, postingEnabled: true);
        using var scope = _factory.Services.CreateScope();
        var gitHub = new PullRequestRef("octo-org", "", "1", "inventory-api", 42, PullRequestProviderSource.GitHub);

        // The settings passed here enable posting directly, so the refusal comes from the GitHub
        // provider and not from the switch.
        var capability = await scope.ServiceProvider.GetRequiredService<ISourceControlCommentPostingRegistry>()
            .GetCapabilityAsync(gitHub, CommentPostingSettings.Default with { IsPostingEnabled = true });

        Assert.False(capability.SupportsCommentPosting);
        Assert.Contains("not supported", Assert.Single(capability.Limitations));
    }

    private Task ConfigureAsync(StubServerHandle? stub, bool postingEnabled)
    {
        RadarSettings Posting(RadarSettings settings) =>
            settings with { CommentPosting = (settings.CommentPosting ?? CommentPostingSettings.Default) with { IsPostingEnabled = postingEnabled } };
        // Without a stub only the settings change; with one, the same save also points Azure
        // DevOps at the stub, and its token is stored.
        return stub is null ? _factory.Services.UpdateSettingsAsync(Posting) : _factory.UseAzureDevOpsStubAsync(stub, Posting);
    }

    private async Task<(ReviewRun Run, CommentDraft Draft)> SavedDraftAsync(string id)
    {
        var run = await ReviewPreviewTests.SaveReviewAsync(_factory, id);
        var drafts = await _factory.Service<ICommentDraftService>().LoadAsync(run.Id, new CommentDraftFilter());
        // Single throws unless exactly one draft comes from finding F-1.
        return (run, drafts.Drafts.Single(draft => draft.SourceFindingId == "F-1"));
    }

    /// <summary>
    /// The same flag fills both confirmation arguments, so a request is either fully confirmed or
    /// not confirmed at all.
    /// </summary>
    private static CommentPostingRequest Request(ReviewRun run, CommentDraft draft, bool confirmed) =>
        new(run.Id, run.PullRequest, [draft.Id], CommentPostingFormat.AzureDevOpsMarkdownWithAiMarker, confirmed, confirmed, false, null, DateTimeOffset.UtcNow);
}
