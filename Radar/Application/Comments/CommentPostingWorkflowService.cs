/*
 * Turns a posting request and its drafts into a posting result with one result item per plan item,
 * then records the run in the audit log. Settings are loaded on every call, and PostAsync builds
 * its own plan from them rather than reusing one from BuildPlanAsync. Each item goes through a
 * fixed chain of checks: missing confirmations first, then eligibility, then repost confirmation,
 * and only after those the source's posting client. Item errors are copied into the run's
 * messages, and a failed audit write becomes a warning on the result instead of an exception.
 */
using Microsoft.Extensions.Logging;
using Radar.Domain.Comments;
using Radar.Domain.Settings;

namespace Radar.Application.Comments;

/// <summary>
/// Plans and posts comment drafts. Nothing is posted while posting is off, without the final and
/// external-mutation confirmations the settings require, for a duplicate without the repost
/// confirmation, or for an item the plan blocks. Every posting run is written to the audit log.
/// </summary>
public sealed class CommentPostingWorkflowService : ICommentPostingWorkflowService
{
    private readonly ISettingsService _settingsService;
    private readonly ICommentPostingPlanner _planner;
    private readonly ISourceControlCommentPostingRegistry _registry;
    private readonly ICommentPostingAuditService _audit;
    private readonly ILogger<CommentPostingWorkflowService> _logger;

    public CommentPostingWorkflowService(
        ISettingsService settingsService,
        ICommentPostingPlanner planner,
        ISourceControlCommentPostingRegistry registry,
        ICommentPostingAuditService audit,
        ILogger<CommentPostingWorkflowService> logger)
    {
        _settingsService = settingsService;
        _planner = planner;
        _registry = registry;
        _audit = audit;
        _logger = logger;
    }

    public async Task<CommentPostingPlan> BuildPlanAsync(CommentPostingRequest request, IReadOnlyList<CommentDraft> drafts, CancellationToken cancellationToken = default)
        => await _planner.BuildPlanAsync(request, drafts, await LoadSettingsAsync(cancellationToken), cancellationToken);

    public async Task<CommentPostingResult> PostAsync(CommentPostingRequest request, IReadOnlyList<CommentDraft> drafts, CancellationToken cancellationToken)
    {
        // Taken before settings and planning, so the run's time span covers them too.
        var startedAt = DateTimeOffset.UtcNow;
        var settings = await LoadSettingsAsync(cancellationToken);
        var plan = await _planner.BuildPlanAsync(request, drafts, settings, cancellationToken);
        // Copied into a new list so the messages added below leave the plan's own list unchanged.
        var messages = plan.Messages.ToList();
        // With RequireFinalConfirmation off, the run counts as confirmed whatever the flags say.
        // With it on, both flags are needed, so final true and external false still blocks every
        // item.
        var confirmed = !settings.RequireFinalConfirmation || (request.UserConfirmedFinalPost && request.UserConfirmedExternalMutation);
        if (!confirmed)
        {
            messages.Add(new CommentPostingValidationMessage("CONFIRMATION-REQUIRED", "Error", "Nothing was posted: confirm that you reviewed the comment and that it creates a pull request thread.", null, null));
        }

        // The client is only dereferenced in the posting branch below.
        var client = _registry.TryGetClient(request.PullRequest);
        var items = new List<CommentPostingResultItem>();
        foreach (var item in plan.Items)
        {
            var draftId = item.CommentDraftId ?? item.Id;
            var firstError = item.Messages.FirstOrDefault(message => message.Severity == "Error");
            // The confirmation check comes first, so an unconfirmed run marks every item Blocked,
            // even a duplicate that would otherwise be DuplicatePrevented.
            if (!confirmed)
            {
                items.Add(new CommentPostingResultItem(draftId, CommentPostingStatus.Blocked, null, "CONFIRMATION-REQUIRED", "The final confirmations were not given.", []));
            }
            else if (!item.IsEligible)
            {
                // An ineligible duplicate is reported as DuplicatePrevented and any other
                // ineligible item as Blocked. The reason is the first Error-severity message, or a
                // generic text when there is none.
                items.Add(new CommentPostingResultItem(draftId, item.IsDuplicate ? CommentPostingStatus.DuplicatePrevented : CommentPostingStatus.Blocked, null, firstError?.Code, firstError?.Message ?? "This comment cannot be posted.", item.Messages));
            }
            else if (item.RequiresRepostConfirmation && !request.UserConfirmedRepost)
            {
                // An eligible item that was already posted needs UserConfirmedRepost; without it,
                // the item is skipped as a prevented duplicate.
                items.Add(new CommentPostingResultItem(draftId, CommentPostingStatus.DuplicatePrevented, null, "REPOST-NOT-CONFIRMED", "This comment was already posted; confirm the repost to post it again.", item.Messages));
            }
            else
            {
                // An eligible item comes from a capability that the source's posting client gave.
                var response = await client!.PostCommentAsync(request.PullRequest, item, cancellationToken);
                // Items are posted one after another, and a failed response only marks that item
                // Failed while the loop goes on.
                items.Add(response.IsSuccess
                    ? new CommentPostingResultItem(draftId, CommentPostingStatus.Posted, response.PostedComment, null, null, response.Messages)
                    : new CommentPostingResultItem(draftId, CommentPostingStatus.Failed, null, response.ErrorCode, response.ErrorMessage, response.Messages));
            }
        }

        // Every unposted item with an error message is raised to the run's messages, using
        // "NOT-POSTED" when it has no code; posted items add nothing here.
        foreach (var failed in items.Where(item => item.Status != CommentPostingStatus.Posted && item.ErrorMessage is not null))
        {
            messages.Add(new CommentPostingValidationMessage(failed.ErrorCode ?? "NOT-POSTED", "Error", failed.ErrorMessage!, null, failed.CommentDraftId));
        }

        // Success needs at least one item and every item Posted, so an empty plan reports failure.
        var result = new CommentPostingResult(
            items.Count > 0 && items.All(item => item.Status == CommentPostingStatus.Posted),
            Guid.NewGuid().ToString("N"),
            request.ReviewRunId,
            request.PullRequest,
            items,
            messages,
            startedAt,
            DateTimeOffset.UtcNow);
        try
        {
            // The audit gets the finished result together with the plan, request and settings, so
            // it has to run after everything above.
            await _audit.RecordAsync(plan, result, request, settings, cancellationToken);
        }
        catch (Exception exception) when (exception is CommentPostingAuditUnavailableException or IOException or InvalidOperationException)
        {
            // Only these three exception types are absorbed. The posting has already happened, so
            // the run returns its result with an added warning instead of failing.
            _logger.LogError(exception, "Posting run {PostingRunId} could not be written to the audit log.", result.PostingRunId);
            result = result with
            {
                Messages = [.. messages, new CommentPostingValidationMessage("AUDIT-NOT-RECORDED", "Warning", "The posting could not be written to the local audit log, so duplicate protection will not know about it.", null, null)]
            };
        }

        return result;
    }

    /// <summary>
    /// Missing comment-posting settings fall back to CommentPostingSettings.Default.
    /// </summary>
    private async Task<CommentPostingSettings> LoadSettingsAsync(CancellationToken cancellationToken)
        => (await _settingsService.LoadAsync(cancellationToken)).CommentPosting ?? CommentPostingSettings.Default;
}
