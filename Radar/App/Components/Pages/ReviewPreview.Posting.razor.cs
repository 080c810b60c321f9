/*
 * Posts the single comment in the pending posting plan through the posting workflow, passing the
 * confirmation flags the user ticked. It records each outcome by draft ID and turns the result
 * into a page notice. The plan and confirmations are discarded after any completed request, so the
 * next post needs a fresh preview.
 */
using Microsoft.AspNetCore.Components;
using Radar.Domain.Comments;

namespace Radar.App.Components.Pages;

/// <summary>
/// Loads one persisted normalized review run, prepares draft reports, and
/// explicitly publishes the marked posting set through provider workflows.
/// </summary>
public partial class ReviewPreview : ComponentBase
{
    /// <summary>
    /// Does nothing unless a preview is loaded and a plan with at least one item exists. Only the
    /// first plan item is posted, and the drafts sent include the user's unsaved edits.
    /// </summary>
    async Task PublishApprovedPostingSetAsync()
    {
        if (_preview is null || _pendingPostingPlan?.Items.FirstOrDefault() is not { } item)
            return;

        _postingBusy = true;
        try
        {
            var request = BuildPostingRequest(_preview.HistoryEntry.Run, item.CommentDraftId, _confirmFinalPost, _confirmExternalMutation, _confirmRepost);
            var result = await CommentPostingWorkflow.PostAsync(request, EffectiveDrafts(), CancellationToken.None);
            foreach (var outcome in result.Items)
                _postingResults[outcome.CommentDraftId] = outcome;

            var posted = result.Items.Count(outcome => outcome.Status == CommentPostingStatus.Posted);
            var failed = result.Items.Count(outcome => outcome.Status == CommentPostingStatus.Failed);
            // A warning style is used whenever any item failed, even if another item was posted.
            _actionMessageClass = failed > 0 ? "notice warning" : "notice success";
            _actionMessage = posted > 0
                ? "Comment posted to Azure DevOps."
                : result.Messages.FirstOrDefault(message => message.Severity == "Error")?.Message ?? "Comment was not posted.";
            // On an exception this step is skipped, so the plan and ticked confirmations stay in
            // place for another attempt.
            ClearPostingPreview();
        }
        catch (Exception)
        {
            _actionMessageClass = "notice danger";
            _actionMessage = "Diffsift could not complete the posting request.";
        }
        finally
        {
            _postingBusy = false;
        }
    }
}
