/*
 * Shows live progress while an author opinion is generated for one pull request. On the
 * interactive render pass, OnParametersSetAsync resolves a GenAI provider from settings, parses
 * depth and focus from the query string and refreshes pull requests to find the one matching the
 * route id. It then starts GenerateOpinionAsync without awaiting it. That method calls the
 * workflow service with a progress callback, which is marshalled onto the renderer and mapped by
 * ApplyProgress onto the fixed seven-stage list. A shared cancellation source is cancelled by the
 * cancel action and by Dispose; on success the page moves on to the saved opinion.
 */
using Microsoft.AspNetCore.Components;
using Radar.App.Services;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.PullRequests;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;
using System.Text;

namespace Radar.App.Components.Pages;

[Route("/pull-requests/{PullRequestId:int}/author-opinion")]
public partial class AuthorOpinionInProgress : IDisposable
{
    private PullRequestSummary? _pullRequest;
    private bool _loading = true;
    /// <summary>
    /// Set once a run is launched, so later parameter updates on the same page instance never start
    /// a second generation.
    /// </summary>
    private bool _started;
    private bool _generationRunning;
    private string? _providerName;
    private string? _providerModel;
    private bool _codeMayLeaveMachine;
    private ReviewDepth _depth = ReviewDepth.Deep;
    private AuthorOpinionFocus _focus = AuthorOpinionFocus.Balanced;
    private AuthorOpinionGenerationResult? _result;
    private CancellationTokenSource? _generationCancellation;
    /// <summary>
    /// List order is significant because StageIndex works by position: every stage before the
    /// reported one is shown complete. Reordering entries changes which steps appear finished.
    /// </summary>
    private readonly List<ProgressStage> _stages =
    [
        new(AuthorOpinionGenerationStage.FetchPullRequestDetails, "Fetch PR details from source provider"),
        new(AuthorOpinionGenerationStage.CollectChanges, "Collect changed-file context"),
        new(AuthorOpinionGenerationStage.BuildContextWindow, "Build author-facing prompt"),
        new(AuthorOpinionGenerationStage.SendToModel, "Send to model"),
        new(AuthorOpinionGenerationStage.ParseResponse, "Parse opinion"),
        new(AuthorOpinionGenerationStage.GenerateMarkdown, "Generate Markdown opinion pack"),
        new(AuthorOpinionGenerationStage.WriteOutput, "Write local output")
    ];

    [Parameter] public int PullRequestId { get; set; }
    [SupplyParameterFromQuery(Name = "provider")] public string? Provider { get; set; }
    [SupplyParameterFromQuery(Name = "depth")] public string? Depth { get; set; }
    [SupplyParameterFromQuery(Name = "focus")] public string? Focus { get; set; }
    [SupplyParameterFromQuery(Name = "external")] public bool External { get; set; }
    [SupplyParameterFromQuery(Name = "reviewRunId")] public string? ReviewRunId { get; set; }
    [Inject] private ILogger<AuthorOpinionInProgress> Logger { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IFeatureFlags Features { get; set; } = default!;
    [Inject] private IAuthorOpinionWorkflowService AuthorOpinionWorkflow { get; set; } = default!;
    [Inject] private ISettingsService SettingsService { get; set; } = default!;
    [Inject] private IPullRequestRefreshService PullRequestRefreshService { get; set; } = default!;

    protected override async Task OnParametersSetAsync()
    {
        // With the feature off, the page redirects home and replaces the history entry, so going
        // back does not return here.
        if (!Features.AuthorOpinions)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }

        // The global interactive router prerenders this page too; only the interactive pass starts an opinion.
        if (_started || !RendererInfo.IsInteractive)
        {
            return;
        }

        _loading = true;
        var settings = await SettingsService.LoadAsync();
        // Provider choice falls through three steps: the query name, then the configured default,
        // then the first enabled provider. Name matches ignore case. For example, with
        // ?provider=unknown and a default of "local", the "local" provider is chosen. Only the
        // last step checks IsEnabled.
        var provider =
            settings.GenAi.Providers.FirstOrDefault(candidate => string.Equals(candidate.Name, Provider, StringComparison.OrdinalIgnoreCase))
            ?? settings.GenAi.Providers.FirstOrDefault(candidate => string.Equals(candidate.Name, settings.GenAi.DefaultProviderName, StringComparison.OrdinalIgnoreCase))
            ?? settings.GenAi.Providers.FirstOrDefault(candidate => candidate.IsEnabled);
        _providerName = provider?.Name;
        // The model label prefers DeploymentName, then Model, and finally falls back to the
        // provider type's name.
        _providerModel = provider?.DeploymentName ?? provider?.Model ?? provider?.Type.ToString();
        _codeMayLeaveMachine = provider?.CodeMayLeaveMachine ?? false;
        // A missing or unparseable depth falls back to Deep. Parsing ignores case, so "deep" and
        // "DEEP" both parse.
        _depth = Enum.TryParse<ReviewDepth>(Depth, ignoreCase: true, out var parsedDepth) ? parsedDepth : ReviewDepth.Deep;
        _focus = Enum.TryParse<AuthorOpinionFocus>(Focus, ignoreCase: true, out var parsedFocus) ? parsedFocus : AuthorOpinionFocus.Balanced;

        // If the route id is not in the refreshed list, _pullRequest stays null, loading ends and
        // no generation starts.
        var refresh = await PullRequestRefreshService.RefreshAsync(new PullRequestQuery());
        _pullRequest = refresh.PullRequests.FirstOrDefault(pr => pr.PullRequestId == PullRequestId);
        _loading = false;

        // _started is set before launching, so a parameter update arriving during the run returns
        // early at the guard above.
        if (_pullRequest is not null && !string.IsNullOrWhiteSpace(_providerName))
        {
            _started = true;
            _ = GenerateOpinionAsync();
        }
    }

    private async Task GenerateOpinionAsync()
    {
        if (_pullRequest is null || string.IsNullOrWhiteSpace(_providerName))
        {
            return;
        }

        // The previous source is disposed before being replaced, so a rerun does not keep the old
        // one alive.
        _generationCancellation?.Dispose();
        _generationCancellation = new CancellationTokenSource();
        _generationRunning = true;
        _result = null;
        ResetStages();
        // Reports may arrive off the renderer's dispatcher. InvokeAsync moves the stage update and
        // re-render onto it.
        var progress = new Progress<AuthorOpinionGenerationProgress>(progress =>
        {
            _ = InvokeAsync(() =>
            {
                ApplyProgress(progress);
                StateHasChanged();
            });
        });

        try
        {
            _result = await AuthorOpinionWorkflow.GenerateAsync(new AuthorOpinionGenerationRequest(
                _pullRequest,
                _providerName,
                RefreshContext: true,
                ConfirmExternalProvider: External,
                _depth,
                _focus,
                ReviewRunId,
                progress), _generationCancellation.Token);

            if (_result.IsSuccess)
            {
                // The short pause lets the completed stages show before the page leaves. It uses
                // CancellationToken.None so the pause itself cannot throw. The check afterwards
                // skips navigation if the user cancelled or the page was disposed meanwhile.
                await Task.Delay(TimeSpan.FromMilliseconds(850), CancellationToken.None);
                if (!_generationCancellation.IsCancellationRequested)
                    Navigation.NavigateTo($"/author-opinions/{Uri.EscapeDataString(_result.HistoryEntry!.OpinionId)}");
            }
        }
        catch (Exception ex)
        {
            // Any exception lands here, including an OperationCanceledException thrown by the
            // workflow after cancellation. It is logged and shown on the active stage.
            Logger.LogWarning(ex, "Author opinion progress screen failed for PR {PullRequestId}.", PullRequestId);
            MarkFailed("Diffsift could not finish author opinion generation.");
        }
        finally
        {
            // Runs on success, failure and cancel alike. The re-render goes through InvokeAsync
            // because the continuation may not be on the dispatcher.
            _generationRunning = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void ApplyProgress(AuthorOpinionGenerationProgress progress)
    {
        // Terminal reports are handled before stage positioning. Failed prefers the detailed text
        // over the short message.
        if (progress.Stage == AuthorOpinionGenerationStage.Failed)
        {
            MarkFailed(progress.Detail ?? progress.Message);
            return;
        }

        if (progress.Stage == AuthorOpinionGenerationStage.Cancelled)
        {
            MarkFailed("Author opinion generation was cancelled.");
            return;
        }

        if (progress.Stage == AuthorOpinionGenerationStage.Completed)
        {
            // Completed marks every stage done, even stages that never reported progress.
            foreach (var stage in _stages)
            {
                stage.State = StageState.Complete;
            }

            return;
        }

        // Example: a SendToModel report gives index 3. Stages 0 to 2 become complete, stage 3
        // becomes active and stages 4 to 6 become pending.
        var activeIndex = StageIndex(progress.Stage);
        for (var index = 0; index < _stages.Count; index++)
        {
            _stages[index].State = index < activeIndex ? StageState.Complete : index == activeIndex ? StageState.Active : StageState.Pending;
        }

        var active = _stages.ElementAtOrDefault(activeIndex);
        if (active is not null)
        {
            active.Detail = progress.Detail ?? progress.Message;
        }
    }

    private void MarkFailed(string detail)
    {
        // Falls back to the first stage when nothing is active, such as a failure before any
        // progress report.
        var active = _stages.FirstOrDefault(stage => stage.State == StageState.Active) ?? _stages.First();
        active.State = StageState.Error;
        active.Detail = detail;
    }

    private void ResetStages()
    {
        foreach (var stage in _stages)
        {
            stage.State = StageState.Pending;
            stage.Detail = null;
        }
    }

    private int StageIndex(AuthorOpinionGenerationStage stage)
    {
        // A stage missing from the list maps to the first row, except WriteOutput, which maps to
        // the last.
        var index = _stages.FindIndex(item => item.Stage == stage);
        return index == -1
            ? stage switch
            {
                AuthorOpinionGenerationStage.WriteOutput => _stages.Count - 1,
                _ => 0
            }
            : index;
    }

    /// <summary>
    /// Produces classes like "progress-stage active" or "progress-stage error" from the stage
    /// state.
    /// </summary>
    private string StageClass(ProgressStage stage) => $"progress-stage {stage.State.ToString().ToLowerInvariant()}";

    private void CancelOpinion()
    {
        // This only signals the token. The stage list changes once the workflow reports Cancelled
        // or throws.
        _generationCancellation?.Cancel();
    }

    public void Dispose()
    {
        // Leaving the page cancels a running workflow before the source is released.
        _generationCancellation?.Cancel();
        _generationCancellation?.Dispose();
    }

    private void BackToPullRequest()
    {
        Navigation.NavigateTo($"/pull-requests/{PullRequestId}");
    }

    /// <summary>
    /// Splits PascalCase into words, adding a space only where a capital follows a non-capital.
    /// FetchPullRequestDetails becomes "Fetch Pull Request Details", while a run of capitals stays
    /// together.
    /// </summary>
    private static string Display(Enum value)
    {
        var raw = value.ToString();
        var builder = new StringBuilder();
        for (var index = 0; index < raw.Length; index++)
        {
            if (index > 0 && char.IsUpper(raw[index]) && !char.IsUpper(raw[index - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(raw[index]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// A mutable row for one step: the title is fixed, while State and Detail are rewritten by each
    /// progress report.
    /// </summary>
    private sealed class ProgressStage(AuthorOpinionGenerationStage stage, string title)
    {
        public AuthorOpinionGenerationStage Stage { get; } = stage;
        public string Title { get; } = title;
        public string? Detail { get; set; }
        public StageState State { get; set; }
    }

    /// <summary>
    /// Member names are lowercased by StageClass into CSS class names, so renaming one changes the
    /// styling hook.
    /// </summary>
    private enum StageState
    {
        Pending,
        Active,
        Complete,
        Error
    }
}
