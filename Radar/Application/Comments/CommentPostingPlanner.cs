/*
 * Turns a posting request and the review's drafts into a plan that shows, for each selected draft,
 * where the comment would go, its exact text and hash, and whether it is blocked, needs repost
 * confirmation or only carries warnings. BuildPlanAsync asks the registry what the pull request's
 * source can accept and gathers plan-wide errors. For each selected draft it then calls Target and
 * Format, hashes the text, and asks the audit service whether that text was posted before. Nothing
 * is posted here.
 */
using System.Security.Cryptography;
using System.Text;
using Radar.Domain.Comments;
using Radar.Domain.PullRequests;

namespace Radar.Application.Comments;

/// <summary>
/// Builds the read-only preview of what would be posted: for each selected draft its target (line,
/// file, or pull-request level when the file or line cannot be mapped safely and the settings allow
/// the fallback), the exact text with the AI-assisted marker, the text's hash, and whether the audit
/// log shows it was posted before.
/// </summary>
public sealed class CommentPostingPlanner : ICommentPostingPlanner
{
    /// <summary>
    /// Added to the text only when the settings require the marker.
    /// </summary>
    private const string AiMarker = "AI-assisted review comment";

    private readonly ISourceControlCommentPostingRegistry _registry;
    private readonly ICommentPostingAuditService _audit;

    public CommentPostingPlanner(ISourceControlCommentPostingRegistry registry, ICommentPostingAuditService audit)
    {
        _registry = registry;
        _audit = audit;
    }

    public async Task<CommentPostingPlan> BuildPlanAsync(CommentPostingRequest request, IReadOnlyList<CommentDraft> drafts, CommentPostingSettings settings, CancellationToken cancellationToken)
    {
        // Capability is fetched even when posting is disabled, because its provider name and type
        // go into the plan.
        var capability = await _registry.GetCapabilityAsync(request.PullRequest, settings, cancellationToken);
        var planMessages = new List<CommentPostingValidationMessage>();
        // Disabled posting takes precedence, so an unsupported source is reported only when
        // posting is on.
        if (!settings.IsPostingEnabled)
        {
            planMessages.Add(Message("POSTING-DISABLED", "Error", "Comment posting is turned off. Enable it in Settings → Comment posting."));
        }
        else if (!capability.SupportsCommentPosting)
        {
            planMessages.Add(Message("POSTING-UNSUPPORTED", "Error", capability.Limitations.FirstOrDefault() ?? "Posting is not supported for this pull request's source."));
        }

        // Draft ids are matched ignoring case. Unknown ids are dropped without a message, and
        // DRAFT-NOT-FOUND is raised only when no id matches.
        var selected = drafts.Where(draft => request.CommentDraftIds.Contains(draft.Id, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (selected.Length == 0)
        {
            planMessages.Add(Message("DRAFT-NOT-FOUND", "Error", "The selected comment draft was not found."));
        }

        var items = new List<CommentPostingPlanItem>();
        foreach (var draft in selected)
        {
            // Each item gets a copy of the plan-wide errors tagged with its draft id, and any
            // plan-wide error blocks every item.
            var messages = planMessages.Select(message => message with { CommentDraftId = draft.Id }).ToList();
            var target = Target(request.PullRequest, draft, capability, settings, messages);
            var previewText = Format(draft, request.Format, settings);
            // The hash is the lowercase hex SHA-256 of the UTF-8 preview text, 64 characters long.
            // It covers the marker and metadata, so changing the format or settings changes the
            // hash used for duplicate checks.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(previewText))).ToLowerInvariant();
            // An Unsupported target blocks the item; a pull-request-level fallback does not.
            var blocked = planMessages.Count > 0 || target.Kind == CommentPostingTargetKind.Unsupported;

            // An edited draft is judged by its new text; the safety facts describe the original one.
            var postable = draft.Source == CommentDraftSource.UserEditedDraft
                ? !string.IsNullOrWhiteSpace(draft.Body) && !CommentExtractionService.LooksLikeSecret(draft.Body)
                : draft.IsPostable && !string.IsNullOrWhiteSpace(draft.Body);
            if (!postable)
            {
                blocked = true;
                messages.Add(Message("NOT-POSTABLE", "Error", "The comment is empty or may contain a secret; edit it before posting.", draft.Id));
            }

            // A rule matches either the severity or the confidence, ignoring case, so a rule "Low"
            // blocks a draft with confidence Low as well as one with severity Low. Only the first
            // matching rule is named in the message.
            if (settings.BlockedSeverityOrConfidenceRules.FirstOrDefault(rule =>
                    rule.Equals(draft.Severity, StringComparison.OrdinalIgnoreCase) || rule.Equals(draft.Confidence, StringComparison.OrdinalIgnoreCase)) is { } rule)
            {
                blocked = true;
                messages.Add(Message("BLOCKED-BY-RULE", "Error", $"Comments marked '{rule}' are blocked from posting by the settings.", draft.Id));
            }

            // A draft that is not eligible only gets a warning here; this check does not block it.
            if (!draft.IsEligibleForPosting)
            {
                messages.Add(Message("CHECK-DRAFT", "Warning", "This draft is speculative, not copy-ready or has an unclear line reference; check it before posting.", draft.Id));
            }

            var isDuplicate = false;
            // When the audit log cannot be read, the item is blocked and isDuplicate stays false.
            try
            {
                isDuplicate = await _audit.HasPostedDraftAsync(request.ReviewRunId, request.PullRequest, draft.Id, hash, cancellationToken);
            }
            catch (CommentPostingAuditUnavailableException exception)
            {
                blocked = true;
                messages.Add(Message("AUDIT-UNAVAILABLE", "Error", exception.Message, draft.Id));
            }

            var requiresRepostConfirmation = false;
            // Branch order matters. With prevention off, a duplicate only warns. With prevention
            // on and reposts allowed, it stays eligible but needs confirmation. Otherwise it is
            // blocked.
            if (isDuplicate && !settings.PreventDuplicatePosting)
            {
                messages.Add(Message("DUPLICATE", "Warning", "This comment was already posted to this pull request.", draft.Id));
            }
            else if (isDuplicate && settings.AllowRepostWithConfirmation)
            {
                requiresRepostConfirmation = true;
                messages.Add(Message("DUPLICATE", "Warning", "This comment was already posted to this pull request; confirm the repost to post it again.", draft.Id));
            }
            else if (isDuplicate)
            {
                blocked = true;
                messages.Add(Message("DUPLICATE", "Error", "This comment was already posted to this pull request, so posting it again is prevented.", draft.Id));
            }

            // Each plan item gets a fresh id, blank source ids become null, and the item is always
            // pre-selected.
            items.Add(new CommentPostingPlanItem(
                Guid.NewGuid().ToString("N"),
                draft.Id,
                string.IsNullOrWhiteSpace(draft.SourceFindingId) ? null : draft.SourceFindingId,
                string.IsNullOrWhiteSpace(draft.SourceQuestionId) ? null : draft.SourceQuestionId,
                target,
                previewText,
                hash,
                IsSelected: true,
                IsEligible: !blocked,
                isDuplicate,
                requiresRepostConfirmation,
                messages));
        }

        // The plan flags whether any item is blocked and whether any item message is a warning.
        // Plan-wide messages reach these flags through the copies on each item, so with no
        // selected drafts both flags are false.
        return new CommentPostingPlan(
            Guid.NewGuid().ToString("N"),
            request.ReviewRunId,
            request.PullRequest,
            capability.SourceProviderName,
            capability.SourceProviderType,
            items,
            planMessages,
            settings.RequireFinalConfirmation,
            items.Any(item => !item.IsEligible),
            items.Any(item => item.Messages.Any(message => message.Severity == "Warning")),
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Targets are tried from most to least precise, and the first one the capability allows wins.
    /// A fallback or unsupported result adds its message to the draft's list and to the target.
    /// </summary>
    private static CommentPostingTarget Target(
        PullRequestRef pullRequest,
        CommentDraft draft,
        CommentPostingCapability capability,
        CommentPostingSettings settings,
        List<CommentPostingValidationMessage> messages)
    {
        var hasFile = !string.IsNullOrWhiteSpace(draft.FilePath);
        // A file is usable only when it is neither excluded from the review nor tied to an
        // unmapped line reference.
        var safeFile = hasFile && !draft.SafetyMetadata.ReferencesExcludedFile && !draft.SafetyMetadata.ContainsUnsupportedLineReference;
        // A line of 0 or a missing line drops to a file-level comment when that is supported. For
        // example, a.cs with no line becomes FileLevel with the display text "a.cs".
        if (safeFile && draft.LineNumber is > 0 && capability.SupportsLineLevelComments)
        {
            return new CommentPostingTarget(pullRequest, CommentPostingTargetKind.LineLevel, draft.FilePath, draft.LineNumber, draft.HunkReference, null, $"{draft.FilePath} line {draft.LineNumber}", []);
        }

        if (safeFile && capability.SupportsFileLevelComments)
        {
            return new CommentPostingTarget(pullRequest, CommentPostingTargetKind.FileLevel, draft.FilePath, null, draft.HunkReference, null, draft.FilePath, []);
        }

        // A draft without a file goes on the pull request with no warning, since no file mapping
        // is lost.
        if (!hasFile && capability.SupportsPrLevelComments)
        {
            return new CommentPostingTarget(pullRequest, CommentPostingTargetKind.PullRequestLevel, null, null, null, null, "Pull request", []);
        }

        // A draft whose file is unusable or whose comment kind is unsupported moves to the pull
        // request only when the fallback setting is on. It keeps its file path in the target.
        if (hasFile && settings.AllowPrLevelFallback && capability.SupportsPrLevelComments)
        {
            var fallback = Message("PR-LEVEL-FALLBACK", "Warning", $"The file or line of this comment cannot be mapped safely, so it is posted on the pull request instead of {draft.FilePath}.", draft.Id);
            messages.Add(fallback);
            return new CommentPostingTarget(pullRequest, CommentPostingTargetKind.PullRequestLevel, draft.FilePath, null, null, null, "Pull request", [fallback]);
        }

        // The wording depends on whether the source supports posting at all.
        var unsupported = Message("TARGET-UNSUPPORTED", "Error", capability.SupportsCommentPosting
            ? "The file or line of this comment cannot be mapped safely and the pull-request-level fallback is turned off."
            : "This pull request's source cannot receive comments.", draft.Id);
        messages.Add(unsupported);
        return new CommentPostingTarget(pullRequest, CommentPostingTargetKind.Unsupported, hasFile ? draft.FilePath : null, draft.LineNumber, null, null, "Not postable", [unsupported]);
    }

    private static string Format(CommentDraft draft, CommentPostingFormat format, CommentPostingSettings settings)
    {
        var body = draft.Body.Trim();
        var marker = settings.RequireAiAssistedMarker ? AiMarker : null;
        var metadata = settings.IncludeRelatedFindingMetadata && draft.Kind == CommentDraftKind.Finding
            ? $"Severity: {draft.Severity} · Category: {draft.Category} · Confidence: {draft.Confidence}"
            : null;
        // Compact Markdown never includes the metadata, and only the detailed format adds a bold
        // title; any other format uses the last arm. For example, compact with the marker on gives
        // the body, a blank line, then the marker in underscores.
        string?[] parts = format switch
        {
            CommentPostingFormat.PlainTextWithAiMarker => [body, metadata, marker is null ? null : $"({marker})"],
            CommentPostingFormat.CompactMarkdownWithAiMarker => [body, marker is null ? null : $"_{marker}_"],
            CommentPostingFormat.DetailedMarkdownWithAiMarker => [$"**{draft.Title}**", body, metadata is null ? null : $"> {metadata}", marker is null ? null : $"_{marker}_"],
            _ => [body, metadata is null ? null : $"_{metadata}_", marker is null ? null : $"_{marker}_"]
        };
        // Null and blank parts are dropped, and the rest are joined with "\n\n" whatever the
        // platform.
        return string.Join("\n\n", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private static CommentPostingValidationMessage Message(string code, string severity, string message, string? commentDraftId = null)
        => new(code, severity, message, null, commentDraftId);
}
