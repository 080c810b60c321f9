/*
 * Blazor page that generates an AI review for one pull request and shows its progress. On the
 * first interactive parameter pass it loads settings to pick a provider, refreshes the pull
 * request list to find the requested PR, and then starts generation without awaiting it. Progress
 * reports are marshalled onto the renderer and applied to a shared stage tracker, which the render
 * tree draws alongside the provider, privacy and failure panels. While the orchestrator runs it
 * holds a lease from the execution coordinator; afterwards the outcome is recorded in the inbox
 * and, on success, the page redirects to the finished review. A single cancellation token source
 * is shared by the run, the Cancel button and Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radar.Application.Monitoring;
using Radar.Application.Reviews;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;

namespace Radar.App.Components.Pages;

/// <summary>
/// The int constraint means a path with a non-numeric id does not match this page.
/// </summary>
[Route("/pull-requests/{PullRequestId:int}/review")]
[ReviewInProgress.InteractiveServerWithoutPrerender]
public class ReviewInProgress : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts true so the first render shows the "Preparing" panel until the settings and pull
    /// request lookups finish.
    /// </summary>
    private bool _loading = true;
    private PullRequestSummary? _pullRequest;
    /// <summary>
    /// Set once generation starts, so later parameter updates, such as a query string change, never
    /// launch a second run.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Drives the Cancel button's disabled state and is cleared in the finally block of the run.
    /// </summary>
    private bool _reviewRunning;
    private string? _providerName;
    private string? _providerModel;
    /// <summary>
    /// Stays false when no provider is found, which makes the page show the local-only badge and
    /// wording.
    /// </summary>
    private bool _codeMayLeaveMachine;
    /// <summary>
    /// Replaced only when the "profile" query value is non-blank.
    /// </summary>
    private string _profileId = ReviewProfileCatalog.DefaultProfileId;
    private ReviewDepth _depth = ReviewDepth.Standard;
    private ReviewGenerationResult? _result;
    /// <summary>
    /// Created fresh for each run, after the previous one is disposed; Cancel, Dispose and the
    /// post-success redirect check all read it.
    /// </summary>
    private CancellationTokenSource? _reviewCancellation;
    /// <summary>
    /// Shared by the progress callback, failure marking and rendering, so every stage row reflects
    /// the latest applied report.
    /// </summary>
    private readonly ReviewProgressStageTracker _tracker = new();

    [Parameter]
    public int PullRequestId { get; set; }

    [SupplyParameterFromQuery(Name = "provider")]
    public string? Provider { get; set; }

    [SupplyParameterFromQuery(Name = "profile")]
    public string? Profile { get; set; }

    [SupplyParameterFromQuery(Name = "depth")]
    public string? Depth { get; set; }

    /// <summary>
    /// A missing "external" query value binds as false; it is forwarded to the orchestrator as
    /// ConfirmExternalProvider.
    /// </summary>
    [SupplyParameterFromQuery(Name = "external")]
    public bool External { get; set; }

    [Inject]
    private ILogger<ReviewInProgress> Logger { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private InboxWorkflowService InboxWorkflow { get; set; } = null!;
    [Inject]
    private IReviewExecutionCoordinator ExecutionCoordinator
    {
        get;
        set;
    } = null!;
    [Inject]
    private IReviewOrchestrator ReviewOrchestrator
    {
        get;
        set;
    } = null!;

    [Inject]
    private ISettingsService SettingsService { get; set; } = null!;

    [Inject]
    private IPullRequestRefreshService PullRequestRefreshService { get; set; } = null!;

    /// <summary>
    /// Hand-written render tree with fixed sequence numbers per source position, which Blazor's
    /// diffing relies on. Reusing or renumbering them changes how updates are matched. The output
    /// has three shapes: a loading panel, a not-found notice, or the full progress page.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Generating review ");
            title.AddContent(3, PullRequestId);
            title.AddMarkupContent(4, " — Diffsift");
        }));
        builder.CloseComponent();

        if (_loading)
        {
            builder.AddMarkupContent(5, "<div class=\"panel\">Preparing review generation...</div>");
            return;
        }

        // Reached when the refreshed list has no pull request with the route id; no review is
        // started in that case.
        if (_pullRequest is null)
        {
            builder.OpenElement(6, "section");
            builder.AddAttribute(7, "class", "notice danger");
            builder.AddMarkupContent(8, "<strong>Pull request not found</strong>\r\n        ");
            builder.OpenElement(9, "span");
            builder.AddContent(10, "Diffsift could not find pull request ");
            builder.AddContent(11, PullRequestId);
            builder.AddContent(12, " in the current pull request list.");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n        ");
            builder.AddMarkupContent(14, "<a class=\"panel-link\" href=\"pull-requests\">Back to Pull Requests</a>");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "review-progress-page");

        builder.OpenElement(17, "header");
        builder.AddAttribute(18, "class", "review-progress-header");
        builder.AddMarkupContent(19, "<span class=\"overline no-caps\">Generating review pack</span>\r\n            ");
        builder.OpenElement(20, "h1");
        builder.AddContent(21, ReviewDisplayFormat.PullRequestIdLabel(_pullRequest.Source, _pullRequest.PullRequestId));
        builder.AddMarkupContent(22, " · ");
        builder.AddContent(23, _pullRequest.Title);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n            ");
        builder.OpenElement(25, "p");
        builder.AddContent(26, _pullRequest.RepositoryName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n\r\n        ");

        builder.OpenElement(28, "section");
        builder.AddAttribute(29, "class", "review-progress-provider panel");
        builder.OpenElement(30, "div");
        builder.AddMarkupContent(31, "<span>Provider</span>\r\n                ");
        builder.OpenElement(32, "strong");
        builder.AddContent(33, _providerName ?? "Provider");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n            ");
        builder.OpenElement(35, "span");
        // The badge class and text both switch on the selected provider's CodeMayLeaveMachine
        // flag.
        builder.AddAttribute(36, "class", _codeMayLeaveMachine ? "badge external" : "badge");
        builder.AddContent(37, _codeMayLeaveMachine ? "External" : "Local only");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n            ");
        builder.OpenElement(39, "div");
        builder.AddMarkupContent(40, "<span>Model</span>\r\n                ");
        builder.OpenElement(41, "strong");
        builder.AddContent(42, _providerModel ?? "model");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n            ");
        builder.OpenElement(44, "div");
        builder.AddMarkupContent(45, "<span>Depth</span>\r\n                ");
        builder.OpenElement(46, "strong");
        builder.AddContent(47, _depth);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n\r\n        ");

        builder.OpenElement(49, "section");
        builder.AddAttribute(50, "class", "progress-stage-panel");
        // One row per tracker stage. The sequence numbers repeat on each iteration, as a loop in
        // Razor would produce.
        foreach (var stage in _tracker.Stages)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", StageClass(stage));
            builder.AddMarkupContent(53, "<span class=\"stage-marker\" aria-hidden=\"true\"></span>\r\n                    ");
            builder.OpenElement(54, "div");
            builder.OpenElement(55, "strong");
            builder.AddContent(56, stage.Title);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(stage.Detail))
            {
                builder.OpenElement(57, "small");
                builder.AddContent(58, stage.Detail);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The collapsible list appears only when the tracker has recorded at least one excluded
        // file.
        if (_tracker.ExcludedFiles.Count > 0)
        {
            builder.OpenElement(59, "details");
            builder.AddAttribute(60, "class", "panel excluded-files-panel");
            builder.OpenElement(61, "summary");
            builder.AddContent(62, "Excluded files (");
            builder.AddContent(63, _tracker.ExcludedFiles.Count);
            builder.AddContent(64, ")");
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n                ");
            builder.OpenElement(66, "ul");
            foreach (var file in _tracker.ExcludedFiles)
            {
                builder.OpenElement(67, "li");
                builder.AddContent(68, file);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Three cases: an external provider gets the multi-pass warning; a local provider without
        // a name gets generic wording; otherwise the name is interpolated. For example, a local
        // provider named "Local" yields "Provider Local runs with the selected configuration."
        var privacyDetail = _codeMayLeaveMachine
            ? "Multi-pass reviews may send PR content and generated summaries across multiple model calls."
            : _providerName is null
                ? "The selected provider runs with the selected configuration."
                : $"Provider {_providerName} runs with the selected configuration.";

        builder.OpenElement(69, "section");
        builder.AddAttribute(70, "class", "panel privacy-confirmation");
        builder.OpenElement(71, "span");
        builder.AddAttribute(72, "class", _codeMayLeaveMachine ? "status-warning" : "status-ok");
        builder.AddContent(73, _codeMayLeaveMachine ? "External provider confirmed." : "Code is staying on this machine.");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n            ");
        builder.OpenElement(75, "small");
        builder.AddContent(76, privacyDetail);
        builder.CloseElement();
        builder.CloseElement();

        // Shows nothing while _result is null. A thrown exception surfaces through the tracker's
        // failed stage rather than here.
        if (_result is { IsSuccess: false })
        {
            builder.OpenElement(77, "section");
            builder.AddAttribute(78, "class", "notice danger");
            builder.AddMarkupContent(79, "<strong>Review generation failed</strong>\r\n                ");
            builder.OpenElement(80, "span");
            builder.AddContent(81, _result.ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "review-progress-actions");
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "class", "btn-secondary");
        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelReview));
        builder.AddAttribute(87, "disabled", !_reviewRunning);
        builder.AddContent(88, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n            ");
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "class", "btn-ghost");
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToPullRequest));
        builder.AddContent(93, "Back to PR");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter set, but the guard below lets the setup and launch happen at most
    /// once per component instance.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // The global interactive router prerenders this page too; only the interactive pass starts a review.
        if (_started || !RendererInfo.IsInteractive)
        {
            return;
        }

        _loading = true;
        var settings = await SettingsService.LoadAsync(CancellationToken.None);
        // Provider fallback chain: the "provider" query name, matched case-insensitively (so
        // "OPENAI" matches "OpenAI"); then the configured default name; then the first enabled
        // provider. Only the last step checks IsEnabled. If all three find nothing, the provider
        // is null.
        var provider = settings.GenAi.Providers.FirstOrDefault(candidate => string.Equals(candidate.Name, Provider, StringComparison.OrdinalIgnoreCase))
                       ?? settings.GenAi.Providers.FirstOrDefault(candidate => string.Equals(candidate.Name, settings.GenAi.DefaultProviderName, StringComparison.OrdinalIgnoreCase))
                       ?? settings.GenAi.Providers.FirstOrDefault(candidate => candidate.IsEnabled);
        _providerName = provider?.Name;
        // The model label prefers DeploymentName, then Model, then the provider type's enum name.
        _providerModel = provider?.DeploymentName ?? provider?.Model ?? provider?.Type.ToString();
        _codeMayLeaveMachine = provider?.CodeMayLeaveMachine ?? false;
        _profileId = string.IsNullOrWhiteSpace(Profile) ? _profileId : Profile;
        // Parsing ignores case; a missing or unparsable depth falls back to Standard.
        _depth = Enum.TryParse<ReviewDepth>(Depth, true, out var parsedDepth) ? parsedDepth : ReviewDepth.Standard;

        // The whole list is refreshed with a default query and then searched by id.
        // CancellationToken.None means leaving the page does not abort this call.
        var refreshResult = await PullRequestRefreshService.RefreshAsync(new PullRequestQuery(), CancellationToken.None);
        _pullRequest = refreshResult.PullRequests.FirstOrDefault(pr => pr.PullRequestId == PullRequestId);
        _loading = false;

        // If either lookup fails, _started stays false, so a later parameter set repeats the
        // lookup.
        if (_pullRequest is not null && !string.IsNullOrWhiteSpace(_providerName))
        {
            _started = true;
            // Fire-and-forget, so this method returns and the page renders before the review
            // finishes. GenerateReviewAsync catches its own exceptions and reports them through
            // the tracker.
            _ = GenerateReviewAsync();
        }
    }

    private async Task GenerateReviewAsync()
    {
        if (_pullRequest is null || string.IsNullOrWhiteSpace(_providerName))
        {
            return;
        }

        // Disposes the previous source before replacing it, so a repeated call does not leak it.
        _reviewCancellation?.Dispose();
        _reviewCancellation = new CancellationTokenSource();
        _reviewRunning = true;
        _result = null;
        ResetStages();

        // The reporter may be invoked off the render context, so each report is applied through
        // InvokeAsync before re-rendering.
        var progress = new Progress<ReviewGenerationProgress>(progress =>
        {
            _ = InvokeAsync(() =>
            {
                ApplyProgress(progress);
                StateHasChanged();
            });
        });

        try
        {
            // Waiting for the lease honours the run's token, so Cancel also aborts a run still
            // queued for the lease. The using scope keeps the lease held through the inbox
            // recording and the redirect delay.
            using var reviewLease = await ExecutionCoordinator
                .AcquireAsync(ReviewTrigger.Manual, _reviewCancellation.Token);

            _result = await ReviewOrchestrator.GenerateReviewAsync(
                new ReviewGenerationRequest(
                    PullRequest: _pullRequest,
                    ProviderName: _providerName,
                    ReviewProfileId: _profileId,
                    RefreshContext: true,
                    IncludePromptMetadata: true,
                    ConfirmExternalProvider: External,
                    Depth: _depth,
                    Progress: progress,
                    Trigger: ReviewTrigger.Manual),
                _reviewCancellation.Token);

            // Inbox recording uses CancellationToken.None, and any failure is only logged, so it
            // cannot turn a finished review into a failure.
            try
            {
                await InboxWorkflow.RecordManualRunCompletionAsync(_pullRequest, _result, CancellationToken.None);
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Could not reflect the manual review in the inbox for PR {PullRequestId}.", PullRequestId);
            }

            // On success the page waits 850 ms, letting the final stage states show, then
            // redirects with replace: true so Back does not return to this progress page. A cancel
            // during the wait suppresses the redirect.
            if (_result.IsSuccess)
            {
                await Task.Delay(850, CancellationToken.None);
                if (!_reviewCancellation.IsCancellationRequested)
                    Navigation.NavigateTo($"/reviews/{Uri.EscapeDataString(_result.Run.Id)}", replace: true);
            }
        }
        catch (Exception exception)
        {
            // Also catches the OperationCanceledException raised by Cancel, so a cancelled run
            // shows the same generic failure stage.
            Logger.LogWarning(exception, "Review progress screen failed for PR {PullRequestId}.", PullRequestId);
            MarkFailed("Diffsift could not finish review generation.");
        }
        finally
        {
            // Re-enables nothing by itself; the render queued through InvokeAsync shows the Cancel
            // button disabled.
            _reviewRunning = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void ApplyProgress(ReviewGenerationProgress progress)
    {
        _tracker.Apply(progress);
    }
    private void MarkFailed(string detail)
    {
        _tracker.MarkFailed(detail);
    }
    private void ResetStages()
    {
        _tracker.Reset();
    }
    private string StageClass(ReviewProgressStageDisplay stage)
    {
        // Builds the CSS class from the state's enum name in lower case; for example, a state
        // named Running gives "progress-stage running".
        return $"progress-stage {stage.State.ToString().ToLowerInvariant()}";
    }
    private void CancelReview()
    {
        // Does nothing before a run has created a token source.
        _reviewCancellation?.Cancel();
    }
    /// <summary>
    /// Cancels any in-flight run when the component is torn down, for example on navigation away,
    /// so the orchestrator and lease wait stop.
    /// </summary>
    public void Dispose()
    {
        _reviewCancellation?.Cancel();
        _reviewCancellation?.Dispose();
    }
    private void BackToPullRequest()
    {
        // Unlike the success redirect, this navigation adds a history entry.
        Navigation.NavigateTo($"/pull-requests/{PullRequestId}");
    }

    private sealed class InteractiveServerWithoutPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
