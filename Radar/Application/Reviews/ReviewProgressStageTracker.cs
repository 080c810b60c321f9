/*
 * Keeps an ordered list of display rows and updates it from each progress report: the reported
 * stage becomes Active, earlier rows Complete and later rows Pending. Terminal reports either mark
 * every row Complete or put an Error on the current row. Completion is decided by position alone,
 * so the row order must follow the order in which ReviewOrchestrator reports stages.
 */
using Radar.Domain.Reviews;

namespace Radar.Application.Reviews;

public enum ReviewProgressStageState
{
    Pending,
    Active,
    Complete,
    Error
}

/// <summary>One row of the progress list; the lower-cased <see cref="State"/> is its CSS class.</summary>
public sealed class ReviewProgressStageDisplay(ReviewGenerationStage stage, string title)
{
    public ReviewGenerationStage Stage { get; } = stage;
    public string Title { get; } = title;
    public string? Detail { get; internal set; }
    public ReviewProgressStageState State { get; internal set; }
}

/// <summary>
/// Turns <see cref="ReviewGenerationProgress"/> reports of the single-pass review into the stage list
/// the progress page shows, and keeps the files the context left out.
/// </summary>
public sealed class ReviewProgressStageTracker
{
    private readonly List<ReviewProgressStageDisplay> _stages =
    [
        new(ReviewGenerationStage.FetchPullRequestDetails, "Fetch PR details from source provider"),
        new(ReviewGenerationStage.CollectChanges, "Collect changed-file context"),
        new(ReviewGenerationStage.BuildContextWindow, "Build review prompt"),
        new(ReviewGenerationStage.SendToModel, "Send to model"),
        new(ReviewGenerationStage.ParseResponse, "Parse review and attach evidence"),
        new(ReviewGenerationStage.VerifyFindings, "Cross-check high-confidence findings"),
        new(ReviewGenerationStage.GenerateMarkdown, "Generate Markdown review pack"),
        new(ReviewGenerationStage.WriteOutput, "Write local output")
    ];

    private readonly List<string> _excludedFiles = [];

    public IReadOnlyList<ReviewProgressStageDisplay> Stages => _stages;

    public IReadOnlyList<string> ExcludedFiles => _excludedFiles;

    public void Apply(ReviewGenerationProgress progress)
    {
        // Only a report that carries a list replaces the excluded files; reports without one leave
        // them as they are.
        if (progress.ExcludedFiles is { } excluded)
        {
            _excludedFiles.Clear();
            _excludedFiles.AddRange(excluded);
        }

        switch (progress.Stage)
        {
            case ReviewGenerationStage.Failed:
                // A failure puts its detail, or its message when the detail is blank, on the row
                // that was in progress.
                MarkFailed(string.IsNullOrWhiteSpace(progress.Detail) ? progress.Message : progress.Detail);
                return;
            case ReviewGenerationStage.Cancelled:
                MarkFailed("Review generation was cancelled.");
                return;
            case ReviewGenerationStage.Completed:
                foreach (var stage in _stages)
                {
                    stage.State = ReviewProgressStageState.Complete;
                }

                return;
        }

        var activeIndex = _stages.FindIndex(stage => stage.Stage == progress.Stage);
        // Stages without a row, such as Queued, change no state, though any excluded-file list
        // they carried was already taken above.
        if (activeIndex < 0)
        {
            return;
        }

        // For example, a SendToModel report (index 3) marks the first three rows Complete,
        // SendToModel Active and the last four Pending.
        for (var index = 0; index < _stages.Count; index++)
        {
            _stages[index].State = index < activeIndex
                ? ReviewProgressStageState.Complete
                : index == activeIndex ? ReviewProgressStageState.Active : ReviewProgressStageState.Pending;
        }

        // Only the active row's detail changes, and earlier rows keep the detail they had while
        // active.
        _stages[activeIndex].Detail = string.IsNullOrWhiteSpace(progress.Detail) ? progress.Message : progress.Detail;
    }

    public void MarkFailed(string detail)
    {
        // When no row is Active, the first Pending row takes the error. A licence failure reported
        // after only Queued therefore marks the first row, and if every row is Complete the last
        // row gets the error.
        var active = _stages.FirstOrDefault(stage => stage.State == ReviewProgressStageState.Active)
                     ?? _stages.FirstOrDefault(stage => stage.State == ReviewProgressStageState.Pending)
                     ?? _stages[^1];
        active.State = ReviewProgressStageState.Error;
        active.Detail = detail;
    }

    /// <summary>
    /// Clears rows and excluded files so the same tracker can follow another run.
    /// </summary>
    public void Reset()
    {
        _excludedFiles.Clear();
        foreach (var stage in _stages)
        {
            stage.State = ReviewProgressStageState.Pending;
            stage.Detail = null;
        }
    }
}
