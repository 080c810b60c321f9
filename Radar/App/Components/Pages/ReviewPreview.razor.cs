/*
 * Drives the review preview page. On each parameter change it resets draft state, loads the stored
 * run and related runs for the same pull request, parses the review pack, loads comment drafts,
 * and marks which evidence rails open. User edits to drafts live in a side dictionary keyed by
 * draft ID, and EffectiveDraft folds them in whenever drafts are copied or sent for posting.
 * Posting is two-step: PrepareIndividualPostAsync builds a plan with every confirmation off, and
 * CanConfirmIndividualPost gates the final post. Editing or resetting the planned draft discards
 * the plan.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radar.App.Components.Shared;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Browser;
using Radar.Application.Comments;
using Radar.Domain.Comments;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;

namespace Radar.App.Components.Pages;

public partial class ReviewPreview
{
    /// <summary>
    /// Null when the run could not be loaded; most actions return early in that case.
    /// </summary>
    private ReviewPreviewModel? _preview;
    private CommentPostingCapability? _postingCapability;
    private CommentPostingPlan? _pendingPostingPlan;
    private string? _actionMessage;
    private string? _copyFeedbackKey;
    /// <summary>
    /// Incremented on every successful copy, so that only the newest copy's delayed reset clears
    /// the feedback label.
    /// </summary>
    private int _copyFeedbackVersion;
    private bool _postingBusy;
    /// <summary>
    /// Together with the next two flags, these are the user's posting confirmations. They are reset
    /// whenever a plan is built or cleared.
    /// </summary>
    private bool _confirmExternalMutation;
    private bool _confirmFinalPost;
    private bool _confirmRepost;


    [Parameter]
    public string? ReviewRunId { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        // State is cleared before the load is awaited, so a newly selected run never shows the
        // previous run's drafts or plan.
        _loading = true;
        _commentDrafts.Clear();
        _commentDraftMessages = Array.Empty<CommentDraftValidationMessage>();
        _draftEdits.Clear();
        _editingDraftIds.Clear();
        _pendingPostingPlan = null;
        var preview = await PreviewService.LoadAsync(ReviewRunId ?? string.Empty);
        _preview = preview.Preview;
        _messages = preview.Messages;
        if (_preview is not null)
        {
            // Loads at most 25 history entries for the same pull request.
            _related = await HistoryQuery.QueryForPullRequestAsync(_preview.HistoryEntry.Run.PullRequest, 25);
            _pack = ReviewPackViewModel.Parse(_preview.Markdown, _preview.HistoryEntry.StructuredReviewResult);
            await LoadCommentDraftsAsync(_preview.HistoryEntry.Run);
        }
        else
        {
            _pack = ReviewPackViewModel.Empty;
        }
        // Runs after _pack is set on both branches, so an unloaded run simply ends with no
        // expanded rails.
        BuildEvidenceIndex();
        _loading = false;
    }

    // Which of this run's findings / questions / existing issues have real evidence. Exactly these
    // evidence rails start expanded.
    private void BuildEvidenceIndex()
    {
        // Clearing first keeps anchors from a previously shown run from staying expanded.
        _expandedEvidence.Clear();
        var anchors = new List<string>();
        void Index(string section, string id, string label, EvidenceDisplayModel? evidence)
        {
            var anchor = EvidenceAnchor(section, id, label);
            if (InlineEvidenceRail.HasEvidence(evidence)) anchors.Add(anchor);
        }
        foreach (var finding in _pack.Findings) Index("finding", finding.Id, finding.Title, finding.Evidence);
        foreach (var issue in _pack.ExistingIssues) Index("existing", issue.Id, issue.Title, issue.Evidence);
        foreach (var question in _pack.Questions) Index("question", question.Id, question.Question, question.Evidence);
        foreach (var anchor in anchors) _expandedEvidence.Add(anchor);
    }

    /// <summary>
    /// Uses the label when the ID is blank and maps every non-letter-or-digit to '-'. For example,
    /// ("finding", "F-12 (SQL)") becomes "f-12--sql-", which is trimmed to
    /// "evidence-finding-f-12--sql". If nothing usable remains, the anchor ends in "item".
    /// </summary>
    private static string EvidenceAnchor(string section, string id, string fallback)
    {
        var stableId = string.IsNullOrWhiteSpace(id) ? fallback : id;
        var safe = new string(stableId.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        return "evidence-" + section + "-" + (safe.Length == 0 ? "item" : safe);
    }

    /// <summary>
    /// IsExpanded is read when the fragment renders, so toggling and re-rendering updates the
    /// panel. The sequence numbers stay constant, as Blazor's diffing expects.
    /// </summary>
    private RenderFragment EvidencePanel(string anchorId, EvidenceDisplayModel evidence) => builder =>
    {
        builder.OpenComponent<EvidenceContextPanel>(0);
        builder.AddComponentParameter(1, "Model", evidence);
        builder.AddComponentParameter(2, "AnchorId", anchorId);
        builder.AddComponentParameter(3, "IsExpanded", _expandedEvidence.Contains(anchorId));
        builder.AddComponentParameter(4, "OnToggle", EventCallback.Factory.Create(this, () => ToggleEvidence(anchorId)));
        builder.CloseComponent();
    };

    private void ToggleEvidence(string anchorId)
    {
        // Remove returns false when the anchor was collapsed, in which case it is added to expand
        // it.
        if (!_expandedEvidence.Remove(anchorId)) _expandedEvidence.Add(anchorId);
    }

    private bool ShowExcludedFiles
    {
        get
        {
            var excluded = _pack.ExcludedFiles.Trim();
            // Hidden when the text is empty or is "None" or "None." in any case.
            return excluded.Length > 0 &&
                !excluded.Equals("None.", StringComparison.OrdinalIgnoreCase) &&
                !excluded.Equals("None", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Drops notes with blank summaries. For unparsed reviews it also drops the generic "Included
    /// in prompt." notes.
    /// </summary>
    private IReadOnlyList<FileNoteViewModel> VisibleFileNotes =>
        [.. _pack.FileNotes
            .Where(note => !string.IsNullOrWhiteSpace(note.Summary))
            .Where(note => !IsUnparsedReview || !note.Summary.Trim().Equals("Included in prompt.", StringComparison.OrdinalIgnoreCase))];

    /// <summary>
    /// Planned entries are those whose label starts with "Estimated", in any case.
    /// </summary>
    private IReadOnlyList<MetadataEntry> PlannedMetadata =>
        [.. ParsedMetadata.Where(item => IsPlannedMetadataLabel(item.Label))];

    private IReadOnlyList<MetadataEntry> ActualMetadata
    {
        get
        {
            var entries = ParsedMetadata;
            if (entries.Count == 0)
                return [];

            var actual = entries.Where(item => !IsPlannedMetadataLabel(item.Label)).ToList();
            // Passes executed is appended only when metadata parsed to at least one entry and the
            // run records a positive pass count.
            if (_preview?.HistoryEntry.Run.PassCount is int passCount and > 0)
                actual.Add(new MetadataEntry("Passes executed", passCount.ToString()));

            return actual;
        }
    }

    private static bool IsPlannedMetadataLabel(string label) =>
        label.StartsWith("Estimated", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All or nothing: any non-blank line that is not "label: value" empties the whole list. For
    /// example, "- Tokens: 1200" gives ("Tokens", "1200"). "Started: 10:30" splits at the first
    /// colon into "Started" and "10:30". A bare "- Notes" line returns no entries at all.
    /// </summary>
    private IReadOnlyList<MetadataEntry> ParsedMetadata
    {
        get
        {
            var metadata = _pack.Metadata;
            if (string.IsNullOrWhiteSpace(metadata) || metadata.Trim().Equals("Not available.", StringComparison.OrdinalIgnoreCase))
                return [];

            var entries = new List<MetadataEntry>();
            foreach (var line in metadata.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                // Leading dashes and spaces are removed so Markdown bullet markers are not part of
                // the label.
                var value = line.Trim().TrimStart('-', ' ').Trim();
                if (value.Length == 0)
                    continue;

                var separator = value.IndexOf(':', StringComparison.Ordinal);
                if (separator <= 0 || separator == value.Length - 1)
                    return [];

                var label = value[..separator].Trim();
                var itemValue = value[(separator + 1)..].Trim();
                if (label.Length == 0 || itemValue.Length == 0)
                    return [];

                entries.Add(new MetadataEntry(label, itemValue));
            }

            return entries;
        }
    }

    private async Task OpenFileAsync()
    {
        ShowActionResult(await FileActions.OpenFileAsync(ReviewRunId ?? string.Empty));
    }

    private async Task CopyAllCommentsAsync()
    {
        // Joins the effective bodies, including unsaved edits, with a blank line between them and
        // skips empty bodies.
        var text = string.Join(
            Environment.NewLine + Environment.NewLine,
            _commentDrafts
                .Select(item => EffectiveDraft(item.Draft).Body)
                .Where(body => !string.IsNullOrWhiteSpace(body)));
        await CopyTextAsync(text, "copy-all-comments");
    }

    private async Task LoadCommentDraftsAsync(ReviewRun run)
    {
        var settings = await SettingsService.LoadAsync();
        // Missing posting settings fall back to defaults, which BuildPostingRequest later reads
        // for the comment format.
        _postingSettings = settings.CommentPosting ?? CommentPostingSettings.Default;
        _postingCapability = await CommentPostingRegistry.GetCapabilityAsync(run.PullRequest, _postingSettings);
        var result = await CommentDraftService.LoadAsync(
            run.Id,
            new CommentDraftFilter(null, null, null, null, null, null, false, false, false, false));
        _commentDraftMessages = result.Messages;
        // Appends to the list that OnParametersSetAsync already cleared.
        foreach (var draft in result.Drafts)
            _commentDrafts.Add(new ReviewCommentDraftItem(draft));
    }

    private async Task CopyPathAsync()
    {
        var path = _preview?.HistoryEntry.Run.OutputFilePath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            await CopyTextAsync(path, "copy-path");
        }
    }

    private async Task CopyTextAsync(string text, string feedbackKey)
    {
        // Blank text is ignored, so copying an empty set of comments does nothing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch (JSException)
        {
            // A failed clipboard call shows a warning and skips the "Copied" feedback.
            _actionMessageClass = "notice warning";
            _actionMessage = "Clipboard access was not available in this browser.";
            return;
        }
        var version = ++_copyFeedbackVersion;
        _copyFeedbackKey = feedbackKey;
        StateHasChanged();
        await Task.Delay(TimeSpan.FromSeconds(2));
        // If another copy happened during the two-second delay, the version no longer matches and
        // the newer label is left alone. For example, copy A then copy B one second later: A's
        // reset sees version 2, not 1, and skips.
        if (version == _copyFeedbackVersion)
        {
            _copyFeedbackKey = null;
            StateHasChanged();
        }
    }

    private string CopyButtonLabel(string feedbackKey, string idleLabel) =>
        _copyFeedbackKey == feedbackKey ? "Copied ✓" : idleLabel;

    private string CopyButtonClass(string feedbackKey, string baseClass) =>
        _copyFeedbackKey == feedbackKey ? $"{baseClass} copied" : baseClass;

    private static string FindingCopyKey(FindingViewModel finding) =>
        "copy-" + EvidenceAnchor("finding", finding.Id, finding.Title);

    private static string DraftCopyKey(CommentDraft draft) =>
        "copy-draft-" + draft.Id;

    /// <summary>
    /// An edit in the dictionary wins over the stored body, even while editing has stopped.
    /// </summary>
    private string DraftBodyFor(CommentDraft draft) =>
        _draftEdits.TryGetValue(draft.Id, out var edited) ? edited : draft.Body;

    /// <summary>
    /// An entry counts as edited only when it differs ordinally from the stored body.
    /// </summary>
    private bool IsDraftEdited(CommentDraft draft) =>
        _draftEdits.TryGetValue(draft.Id, out var edited) && !string.Equals(edited, draft.Body, StringComparison.Ordinal);

    private bool IsEditingDraft(CommentDraft draft) =>
        _editingDraftIds.Contains(draft.Id);

    private void StartEditingDraft(CommentDraft draft)
    {
        // TryAdd keeps earlier edit text when editing resumes, instead of resetting it to the
        // stored body.
        _draftEdits.TryAdd(draft.Id, draft.Body);
        _editingDraftIds.Add(draft.Id);
    }

    private void StopEditingDraft(CommentDraft draft)
    {
        // Only leaves editing mode; the edited text stays in effect.
        _editingDraftIds.Remove(draft.Id);
    }

    private void ResetDraftEdit(CommentDraft draft)
    {
        // Discards the edit, and the pending plan too if it covered this draft, because that plan
        // was built from the edited text.
        _draftEdits.Remove(draft.Id);
        ClearPostingPreviewFor(draft.Id);
    }

    private void UpdateDraftEdit(CommentDraft draft, string body)
    {
        // Typing the original text back removes the entry, so the draft reads as unedited again.
        if (string.Equals(body, draft.Body, StringComparison.Ordinal))
            _draftEdits.Remove(draft.Id);
        else
            _draftEdits[draft.Id] = body;
        // Any change invalidates a plan built for this draft, so an outdated body cannot be
        // posted.
        ClearPostingPreviewFor(draft.Id);
    }

    private CommentDraft EffectiveDraft(CommentDraft draft)
    {
        var body = DraftBodyFor(draft).Trim();
        // Compares trimmed bodies, so whitespace-only edits keep the original draft. A real edit
        // returns a copy whose Body and SuggestedComment are the trimmed text and whose Source is
        // marked as user-edited.
        return string.Equals(body, draft.Body.Trim(), StringComparison.Ordinal)
            ? draft
            : draft with { Body = body, SuggestedComment = body, Source = CommentDraftSource.UserEditedDraft };
    }

    private IReadOnlyList<CommentDraft> EffectiveDrafts() =>
        [.. _commentDrafts.Select(item => EffectiveDraft(item.Draft))];

    private async Task PrepareRerunAsync()
    {
        // Only prepares and reports the re-run setup; nothing starts running here.
        var request = await RerunService.CreateRerunRequestAsync(ReviewRunId ?? string.Empty);
        _actionMessageClass = request is null ? "notice danger" : "notice success";
        _actionMessage = request is null
            ? "Diffsift could not prepare a re-run from this history entry."
            : $"Re-run setup prepared for PR {request.PullRequest.PullRequestId} at {request.Depth} depth. Open the PR detail screen to start it explicitly.";
    }

    private void RerunReview()
    {
        if (_preview is null) return;

        var run = _preview.HistoryEntry.Run;
        // Query values are URL-escaped so provider, profile and depth names cannot break the query
        // string.
        var provider = Uri.EscapeDataString(run.ProviderName);
        var profile = Uri.EscapeDataString(run.ReviewProfileId);
        var depth = Uri.EscapeDataString(run.Depth.ToString());
        Navigation.NavigateTo($"/pull-requests/{run.PullRequestId}/review?provider={provider}&profile={profile}&depth={depth}");
    }

    private async Task PrepareIndividualPostAsync(CommentDraft draft)
    {
        if (_preview is null)
            return;

        _postingBusy = true;
        try
        {
            // Confirmations are reset before the plan is built, so ticks given for an earlier plan
            // cannot carry over.
            _confirmExternalMutation = false;
            _confirmFinalPost = false;
            _confirmRepost = false;
            var drafts = EffectiveDrafts();
            var request = BuildPostingRequest(_preview.HistoryEntry.Run, draft.Id, false, false, false);
            // The plan is built from the effective drafts, so it reflects unsaved edits. The
            // request carries no confirmations yet.
            _pendingPostingPlan = await CommentPostingWorkflow.BuildPlanAsync(request, drafts);
            _actionMessageClass = _pendingPostingPlan.Items.Any(item => !item.IsEligible) ? "notice warning" : "notice success";
            _actionMessage = _pendingPostingPlan.Items.Any(item => !item.IsEligible)
                ? "Posting preview created. Review the warning before posting this comment."
                : "Posting preview created for one comment.";
        }
        catch (Exception)
        {
            _actionMessageClass = "notice danger";
            _actionMessage = "Diffsift could not create the posting preview.";
        }
        finally
        {
            _postingBusy = false;
        }
    }

    private void GenerateAuthorOpinion()
    {
        if (_preview is null)
        {
            return;
        }

        var run = _preview.HistoryEntry.Run;
        var provider = Uri.EscapeDataString(run.ProviderName);
        var depth = Uri.EscapeDataString(run.Depth.ToString());
        // The external flag is added only for runs whose code may have left the machine, and the
        // focus is always RiskFirst.
        var external = run.CodeMayHaveLeftMachine ? "&external=true" : string.Empty;
        var reviewRunId = Uri.EscapeDataString(run.Id);
        Navigation.NavigateTo($"/pull-requests/{run.PullRequestId}/author-opinion?provider={provider}&depth={depth}&focus={AuthorOpinionFocus.RiskFirst}{external}&reviewRunId={reviewRunId}");
    }

    /// <summary>
    /// Requires a plan item, no posting in progress, and an eligible item. If final confirmation is
    /// required, both the external-change and final-post ticks are needed. A repost tick is needed
    /// only when the item requires it.
    /// </summary>
    private bool CanConfirmIndividualPost =>
        _pendingPostingPlan?.Items.FirstOrDefault() is CommentPostingPlanItem item &&
        !_postingBusy &&
        item.IsEligible &&
        (!(_pendingPostingPlan?.RequiresFinalConfirmation ?? false) || (_confirmExternalMutation && _confirmFinalPost)) &&
        (!item.RequiresRepostConfirmation || _confirmRepost);

    /// <summary>
    /// Each request names exactly one draft, takes the comment format from the loaded posting
    /// settings, and is stamped with the current UTC time.
    /// </summary>
    private CommentPostingRequest BuildPostingRequest(ReviewRun run, string draftId, bool userConfirmedFinalPost, bool userConfirmedExternalMutation, bool userConfirmedRepost) =>
        new(
            run.Id,
            run.PullRequest,
            [draftId],
            _postingSettings.DefaultFormat,
            userConfirmedFinalPost,
            userConfirmedExternalMutation,
            userConfirmedRepost,
            null,
            DateTimeOffset.UtcNow);

    private void ClearPostingPreview()
    {
        _pendingPostingPlan = null;
        _confirmExternalMutation = false;
        _confirmFinalPost = false;
        _confirmRepost = false;
    }

    private void ClearPostingPreviewFor(string draftId)
    {
        // Draft IDs are compared case-insensitively, and the plan is cleared only when one of its
        // items names this draft.
        if (_pendingPostingPlan?.Items.Any(item => string.Equals(item.CommentDraftId, draftId, StringComparison.OrdinalIgnoreCase)) == true)
            ClearPostingPreview();
    }

    private async Task OpenPostedCommentAsync(string url)
    {
        // A failure to open the URL becomes a page notice instead of escaping the handler.
        try { await UrlLauncher.OpenAsync(url); }
        catch (Exception) { _actionMessageClass = "notice danger"; _actionMessage = "Diffsift could not open the posted comment."; }
    }

    private void OpenPullRequest()
    {
        if (_preview is null)
        {
            return;
        }

        Navigation.NavigateTo($"/pull-requests/{_preview.HistoryEntry.Run.PullRequestId}");
    }

    private Task GoBackAsync()
    {
        return JS.InvokeVoidAsync("history.back").AsTask();
    }

    private void ShowActionResult(ReviewFileActionResult result)
    {
        _actionMessageClass = result.Succeeded ? "notice success" : "notice danger";
        _actionMessage = result.Message;
    }

    private string TabClass(string tab) => _tab == tab ? "detail-tab active" : "detail-tab";

    private void ShowPreviewTab()
    {
        _tab = "preview";
    }

    private void ShowRawTab()
    {
        _tab = "raw";
    }

    /// <summary>
    /// MarkupString makes Blazor insert the converted HTML as markup rather than as escaped text.
    /// </summary>
    private static MarkupString RichText(string text) =>
        new(ReviewInlineMarkdown.ToHtml(text));


    /// <summary>
    /// Matches severity case-sensitively, so any value other than exactly "Error" or "Warning" gets
    /// the success style.
    /// </summary>
    private static string MessageClass(ReviewPreviewMessage message) => message.Severity switch
    {
        "Error" => "notice danger",
        "Warning" => "notice warning",
        _ => "notice success"
    };

    /// <summary>
    /// Available is ok, Missing and Unreadable are bad, and any other availability shows as a
    /// warning.
    /// </summary>
    private static string AvailabilityClass(ReviewFileAvailability availability) => availability switch
    {
        ReviewFileAvailability.Available => "status-ok",
        ReviewFileAvailability.Missing or ReviewFileAvailability.Unreadable => "status-bad",
        _ => "status-warning"
    };

    private static string PrivacyClass(ReviewRun run) =>
        run.CodeMayHaveLeftMachine ? "privacy-badge external" : "privacy-badge";

    private static string PrivacyText(ReviewRun run) =>
        run.CodeMayHaveLeftMachine ? "External provider" : "Local only";

    private bool IsUnparsedReview =>
        Radar.Application.Reviews.ReviewRunParseOutcome.IsStructuredParseFailure(_preview?.HistoryEntry.StructuredReviewResult);

    /// <summary>
    /// For reviews whose structured parse failed, this section and the three below are shown only
    /// when they have content.
    /// </summary>
    private bool ShowRiskSection => !IsUnparsedReview || !_pack.RiskLevel.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

    private bool ShowFindingsSection => !IsUnparsedReview || _pack.Findings.Count > 0;

    private bool ShowQuestionsSection => !IsUnparsedReview || _pack.Questions.Count > 0;

    private bool ShowFileNotesSection => !IsUnparsedReview || VisibleFileNotes.Count > 0;

    /// <summary>
    /// Matches case-insensitively; unrecognized risk levels get the plain chip class.
    /// </summary>
    private static string RiskChipClass(string riskLevel) => riskLevel switch
    {
        _ when riskLevel.Equals("Critical", StringComparison.OrdinalIgnoreCase) => "risk-chip critical",
        _ when riskLevel.Equals("High", StringComparison.OrdinalIgnoreCase) => "risk-chip high",
        _ when riskLevel.Equals("Medium", StringComparison.OrdinalIgnoreCase) => "risk-chip medium",
        _ when riskLevel.Equals("Low", StringComparison.OrdinalIgnoreCase) => "risk-chip low",
        _ => "risk-chip"
    };

    /// <summary>
    /// Important is styled as Major, and unrecognized severities fall back to the info style.
    /// </summary>
    private static string SeverityBadgeClass(string severity) => severity switch
    {
        _ when severity.Equals("Critical", StringComparison.OrdinalIgnoreCase) => "severity-badge critical",
        _ when severity.Equals("Major", StringComparison.OrdinalIgnoreCase) || severity.Equals("Important", StringComparison.OrdinalIgnoreCase) => "severity-badge major",
        _ when severity.Equals("Minor", StringComparison.OrdinalIgnoreCase) => "severity-badge minor",
        _ => "severity-badge info"
    };

    private CommentDraft? DraftForFinding(FindingViewModel finding)
    {
        // Only Finding-kind drafts are considered, and at every step the first match wins.
        var drafts = _commentDrafts
            .Select(item => item.Draft)
            .Where(draft => draft.Kind == CommentDraftKind.Finding)
            .ToArray();
        if (!string.IsNullOrWhiteSpace(finding.Id))
        {
            // The first tier matches the draft's source finding ID to the finding ID, ignoring
            // case.
            var exact = drafts.FirstOrDefault(draft => string.Equals(draft.SourceFindingId, finding.Id, StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
                return exact;
        }

        if (!string.IsNullOrWhiteSpace(finding.SuggestedComment))
        {
            // The second tier matches when either the draft body or its suggested comment is
            // equivalent to the finding's suggested comment.
            var matched = drafts.FirstOrDefault(draft =>
                EquivalentCommentText(draft.Body, finding.SuggestedComment) ||
                EquivalentCommentText(draft.SuggestedComment, finding.SuggestedComment));
            if (matched is not null)
                return matched;
        }

        // The last resort matches the title case-insensitively and returns null when no draft
        // matches.
        return drafts.FirstOrDefault(draft => string.Equals(draft.Title, finding.Title, StringComparison.OrdinalIgnoreCase));
    }
}
