/*
 * Holds the review-preview page's injected services and view state, and supplies helpers the
 * markup uses to show comment drafts, posting status and the parsed review pack. Draft helpers
 * link drafts to questions by id, or by text compared without regard to whitespace or case. They
 * map safety metadata, posting settings, posting capability and recorded posting results to badge
 * CSS classes and short labels; a recorded result takes precedence over everything else.
 * ReviewPackViewModel.Parse builds the pack from markdown sections, preferring structured review
 * data where it is present.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Radar.App.Services;
using Radar.App.Components.Shared;
using Radar.Domain.Browser;
using Radar.Domain.Comments;
using Radar.Domain.Reviews;
using Radar.Domain.Settings;

namespace Radar.App.Components.Pages;

public partial class ReviewPreview
{
    /// <summary>
    /// Blazor sets these injected properties before the component's lifecycle methods run. The
    /// null! initializers only suppress nullability warnings.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IFeatureFlags Features { get; set; } = null!;
    [Inject] private IHostRuntimeInfo HostRuntime { get; set; } = null!;
    [Inject] private IExternalUrlLauncher UrlLauncher { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private ISourceControlCommentPostingRegistry CommentPostingRegistry { get; set; } = null!;
    [Inject] private ICommentPostingWorkflowService CommentPostingWorkflow { get; set; } = null!;
    [Inject] private ICommentDraftService CommentDraftService { get; set; } = null!;
    [Inject] private IReviewRerunService RerunService { get; set; } = null!;
    [Inject] private IReviewFileActionService FileActions { get; set; } = null!;
    [Inject] private IReviewHistoryQueryService HistoryQuery { get; set; } = null!;
    [Inject] private IReviewPreviewService PreviewService { get; set; } = null!;

    private bool _loading = true;
    private ReviewPackViewModel _pack = ReviewPackViewModel.Empty;
    private readonly List<ReviewCommentDraftItem> _commentDrafts = [];
    private IReadOnlyList<CommentDraftValidationMessage> _commentDraftMessages = Array.Empty<CommentDraftValidationMessage>();
    private CommentPostingSettings _postingSettings = CommentPostingSettings.Default;
    /// <summary>
    /// Keyed by draft id without regard to case. A recorded result here overrides the computed
    /// status in PreviewPostingStatusClass and PreviewPostingStatusText.
    /// </summary>
    private readonly Dictionary<string, CommentPostingResultItem> _postingResults = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _draftEdits = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _editingDraftIds = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<ReviewPreviewMessage> _messages = [];
    private IReadOnlyList<ReviewHistoryListItem> _related = [];
    private string _tab = "preview";
    private string _actionMessageClass = "notice success";
    /// <summary>
    /// Uses ordinal comparison, unlike the case-insensitive sets keyed by draft id above.
    /// </summary>
    private readonly HashSet<string> _expandedEvidence = new(StringComparer.Ordinal);

    private sealed record MetadataEntry(string Label, string Value);

    private sealed record ReviewCommentDraftItem(CommentDraft Draft);

    /// <summary>
    /// Only drafts of kind Question are considered. A draft whose SourceQuestionId or Title equals
    /// the question id wins first. Failing that, the first draft whose body or suggested comment
    /// has the same text, ignoring whitespace and case, is returned.
    /// </summary>
    private CommentDraft? DraftForQuestion(QuestionViewModel question)
    {
        var drafts = _commentDrafts
            .Select(item => item.Draft)
            .Where(draft => draft.Kind == CommentDraftKind.Question)
            .ToArray();
        if (!string.IsNullOrWhiteSpace(question.Id))
        {
            var byQuestionId = drafts.FirstOrDefault(draft =>
                string.Equals(draft.SourceQuestionId, question.Id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(draft.Title, question.Id, StringComparison.OrdinalIgnoreCase));
            // An id match wins even if an earlier draft in the list would match by text.
            if (byQuestionId is not null) return byQuestionId;
        }

        return drafts.FirstOrDefault(draft =>
            EquivalentCommentText(draft.Body, question.Question) ||
            EquivalentCommentText(draft.SuggestedComment, question.Question));
    }

    /// <summary>
    /// Both sides must contain non-whitespace text, so two blank strings never count as equivalent.
    /// </summary>
    private static bool EquivalentCommentText(string left, string right)
        => !string.IsNullOrWhiteSpace(left) &&
           !string.IsNullOrWhiteSpace(right) &&
           string.Equals(NormalizeCommentText(left), NormalizeCommentText(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on space, tab, CR and LF and rejoins with single spaces. For example, " a \t\n b "
    /// becomes "a b". Other whitespace characters, such as non-breaking spaces, are kept as they
    /// are.
    /// </summary>
    private static string NormalizeCommentText(string value) => string.Join(' ', value.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// All five conditions must hold. A draft whose body from DraftBodyFor is blank, possibly after
    /// an edit, cannot be posted individually.
    /// </summary>
    private bool CanPrepareIndividualPost(CommentDraft draft)
        => Features.CommentPosting && !_postingBusy && _postingSettings.IsPostingEnabled && _postingCapability?.SupportsCommentPosting == true && !string.IsNullOrWhiteSpace(DraftBodyFor(draft));

    private string PreviewPostingStatusClass(CommentDraft draft)
    {
        // Checks run in this order: a recorded result; then a neutral badge when posting is
        // disabled or the capability is missing or unsupported; then deep when the draft has no
        // potential secret and a non-blank body; otherwise warning.
        if (_postingResults.TryGetValue(draft.Id, out var result)) return PostingStatusClass(result.Status);
        if (!_postingSettings.IsPostingEnabled || _postingCapability?.SupportsCommentPosting != true) return "comment-coverage-badge";
        return !draft.SafetyMetadata.ContainsPotentialSecret && !string.IsNullOrWhiteSpace(DraftBodyFor(draft)) ? "comment-coverage-badge deep" : "comment-coverage-badge warning";
    }

    private string PreviewPostingStatusText(CommentDraft draft)
    {
        if (_postingResults.TryGetValue(draft.Id, out var result)) return result.Status.ToString();
        if (!_postingSettings.IsPostingEnabled) return "Copy only";
        // A null capability counts as unsupported here, because the check is != true.
        if (_postingCapability?.SupportsCommentPosting != true) return "Unsupported";
        return !draft.SafetyMetadata.ContainsPotentialSecret && !string.IsNullOrWhiteSpace(DraftBodyFor(draft)) ? "Ready" : "Needs review";
    }

    /// <summary>
    /// Checks run in order of precedence: a deep review wins over summarised-only, which wins over
    /// excluded or unavailable content; a draft with none of these flags gets the plain badge.
    /// </summary>
    private static string CoverageBadgeClass(CommentDraft draft) => draft.SafetyMetadata.WasFileDeeplyReviewed
        ? "comment-coverage-badge deep"
        : draft.SafetyMetadata.WasFileSummarisedOnly
            ? "comment-coverage-badge limited"
            : draft.SafetyMetadata.ReferencesExcludedFile || draft.SafetyMetadata.WasContentUnavailable
                ? "comment-coverage-badge warning"
                : "comment-coverage-badge";

    private static string CoverageLabel(CommentDraft draft)
        => string.IsNullOrWhiteSpace(draft.SafetyMetadata.CoverageLevel) ? "Coverage unknown" : draft.SafetyMetadata.CoverageLevel;

    private static string LocationText(CommentDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.FilePath)) return "PR-level comment";
        var value = new StringBuilder(draft.FilePath);
        if (draft.LineNumber is { } line) value.Append(" line ").Append(line);
        if (!string.IsNullOrWhiteSpace(draft.HunkReference)) value.Append(" / ").Append(draft.HunkReference);
        return value.ToString();
    }

    /// <summary>
    /// Severity matching is exact and case-sensitive. Any other value gets the success style.
    /// </summary>
    private static string DraftMessageClass(CommentDraftValidationMessage message) => message.Severity switch
    {
        "Error" => "notice danger",
        "Warning" => "notice warning",
        _ => "notice success"
    };

    /// <summary>
    /// A new list is built on every access. DraftStatusChip reads it twice per evaluation.
    /// </summary>
    private IReadOnlyList<CommentDraftValidationMessage> NonErrorDraftMessages
        => _commentDraftMessages.Where(message => message.Severity != "Error").ToList();

    /// <summary>
    /// Null when the feature is off, or when posting is enabled and the capability is not known to
    /// be false. Unlike the badge helpers, this treats a null capability as "no chip".
    /// </summary>
    private string? PostingStatusChip => Features.CommentPosting
        ? !_postingSettings.IsPostingEnabled
            ? "Posting disabled"
            : _postingCapability?.SupportsCommentPosting == false
                ? "Posting unavailable"
                : null
        : null;

    /// <summary>
    /// With drafts present, only non-error notices are counted. For example, two warnings give "2
    /// draft notices", while zero notices give null and no chip.
    /// </summary>
    private string? DraftStatusChip => _commentDrafts.Count == 0
        ? "No comment drafts"
        : NonErrorDraftMessages.Count switch
        {
            1 => "1 draft notice",
            > 1 => $"{NonErrorDraftMessages.Count} draft notices",
            _ => null
        };

    private static string PostingMessageClass(CommentPostingValidationMessage message) => message.Severity switch
    {
        "Error" => "status-bad",
        "Warning" => "status-warning",
        _ => "status-ok"
    };

    private static string PostingTargetLabel(CommentPostingPlanItem item) => item.Target.Kind switch
    {
        CommentPostingTargetKind.PullRequestLevel => item.Target.FilePath is null ? "PR-level comment" : $"PR-level fallback for {item.Target.FilePath}",
        CommentPostingTargetKind.FileLevel => $"File-level comment: {item.Target.FilePath}",
        CommentPostingTargetKind.LineLevel => $"{item.Target.FilePath} line {item.Target.LineNumber}",
        _ => "Unsupported target"
    };

    /// <summary>
    /// Every status other than Posted and Blocked, including DuplicatePrevented and Failed, gets
    /// the warning style.
    /// </summary>
    private static string PostingResultNoticeClass(CommentPostingResultItem item) => item.Status switch
    {
        CommentPostingStatus.Posted => "notice success",
        CommentPostingStatus.Blocked => "notice danger",
        _ => "notice warning"
    };

    private static string PostingStatusClass(CommentPostingStatus status) => status switch
    {
        CommentPostingStatus.Posted => "comment-coverage-badge deep",
        CommentPostingStatus.DuplicatePrevented or CommentPostingStatus.Blocked or CommentPostingStatus.Failed => "comment-coverage-badge warning",
        _ => "comment-coverage-badge"
    };

    private sealed partial record ReviewPackViewModel(
        string Summary,
        string RiskLevel,
        string RiskNarrative,
        IReadOnlyList<string> SuggestedFocus,
        IReadOnlyList<FindingViewModel> Findings,
        IReadOnlyList<FindingViewModel> ExistingIssues,
        IReadOnlyList<QuestionViewModel> Questions,
        IReadOnlyList<FileNoteViewModel> FileNotes,
        string ExcludedFiles,
        string Metadata)
    {
        /// <summary>
        /// Only findings explicitly refuted are excluded. Findings that were confirmed,
        /// inconclusive or never cross-checked all count as active.
        /// </summary>
        public IReadOnlyList<FindingViewModel> ActiveFindings => Findings.Where(finding => finding.Verification?.IsRefuted != true).ToArray();
        public IReadOnlyList<FindingViewModel> RefutedFindings => Findings.Where(finding => finding.Verification?.IsRefuted == true).ToArray();
        /// <summary>
        /// With no active findings, the four severities are listed with zero counts. Otherwise only
        /// the severities present appear, grouped in SeveritySort order. For example, one Critical
        /// and two Major findings give Critical 1 and Major 2, with no Minor or Info entries.
        /// </summary>
        public IReadOnlyDictionary<string, int> FindingsBreakdown => ActiveFindings.Count == 0
            ? new Dictionary<string, int>
            {
                ["Critical"] = 0,
                ["Major"] = 0,
                ["Minor"] = 0,
                ["Info"] = 0
            }
            : ActiveFindings
                .GroupBy(finding => NormalizeSeverity(finding.Severity), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => SeveritySort(group.Key))
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        public static ReviewPackViewModel Parse(string? markdown, ReviewResult? structuredReview = null)
        {
            // Blank markdown falls back entirely to the structured review, or to Empty when there
            // is none.
            if (string.IsNullOrWhiteSpace(markdown))
            {
                return structuredReview is null ? Empty : FromStructuredReview(structuredReview);
            }

            var sections = SplitSections(markdown);
            var summary = CleanBlock(ReadSection(sections, "Summary"));
            var risk = CleanBlock(ReadSection(sections, "Risk Level"));
            var parsedFindings = ParseFindings(ReadSection(sections, "Findings"));
            // When structuredReview is null, the comparison is null > 0, which is false, so the
            // parsed markdown findings are used as they are.
            var structuredFindings = structuredReview?.Findings.Count > 0
                ? MergeStructuredFindings(structuredReview.Findings, parsedFindings)
                : parsedFindings;
            var parsedExistingIssues = ParseFindings(ReadSection(sections, "Existing Issues"));
            var structuredExistingIssues = structuredReview?.ExistingIssues.Count > 0
                ? MergeStructuredFindings(structuredReview.ExistingIssues, parsedExistingIssues)
                : parsedExistingIssues;
            var parsedQuestions = ParseQuestions(ReadSection(sections, "Questions for the Author"));
            var structuredQuestions = structuredReview?.Questions.Count > 0
                ? MergeStructuredQuestions(structuredReview.Questions, parsedQuestions)
                : parsedQuestions;
            // The narrative is computed from the final list, after merging, so it counts the
            // structured verdicts.
            var riskNarrative = RiskNarrativeFor(structuredFindings);

            // Blank summary and risk fall back to placeholders. Excluded files and metadata keep
            // their text only when the cleaned section is non-empty.
            return new ReviewPackViewModel(
                string.IsNullOrWhiteSpace(summary) ? "No summary was extracted." : summary,
                string.IsNullOrWhiteSpace(risk) ? "Unknown" : risk,
                riskNarrative,
                ParseList(ReadSection(sections, "Suggested Review Focus")),
                structuredFindings,
                structuredExistingIssues,
                structuredQuestions,
                ParseFileNotes(ReadSection(sections, "File-by-File Notes")),
                CleanBlock(ReadSection(sections, "Excluded Files")) is { Length: > 0 } excluded ? excluded : "None.",
                CleanBlock(ReadSection(sections, "Prompt / Model Metadata")) is { Length: > 0 } metadata ? metadata : "Not available.");
        }
    }
}
