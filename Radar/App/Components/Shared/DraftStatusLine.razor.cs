/*
 * Shows a one-line status for a comment draft, plus a "Why?" button that opens the detail
 * sentences behind it. OnParametersSet rebuilds the line from the Draft parameter and stores it in
 * a field, so rendering only reads it. The details toggle is local state and stays as it is when
 * Draft changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radar.Application.Comments;
using Radar.Domain.Comments;

namespace Radar.App.Components.Shared;

public class DraftStatusLine : ComponentBase
{
    /// <summary>
    /// Keeps the field non-null from construction. OnParametersSet replaces it before the first
    /// render, because Blazor runs that hook before BuildRenderTree.
    /// </summary>
    private CommentDraftStatusLine _line = CommentDraftStatusLineComposer.Compose(false, Array.Empty<CommentDraftValidationMessage>());
    private bool _showDetails;

    [Parameter]
    [EditorRequired]
    public CommentDraft? Draft { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Concatenating null adds nothing, so the class is either "draft-status-line " with a
        // trailing space or "draft-status-line warning".
        builder.AddAttribute(1, "class", "draft-status-line " + (_line.HasWarnings ? "warning" : null));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "draft-status-text");
        builder.AddContent(4, _line.Text);
        builder.CloseElement();
        if (_line.DetailSentences.Count > 0)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "status-line-why");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDetails));
            builder.AddContent(9, _showDetails ? "Hide details" : "Why?");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The list is rendered as a sibling after the status div, not inside it. It needs both
        // conditions, so an open toggle with a draft that has no details shows nothing. If later
        // details appear, they show straight away because _showDetails is never reset.
        if (_showDetails && _line.DetailSentences.Count > 0)
        {
            builder.OpenElement(10, "ul");
            builder.AddAttribute(11, "class", "draft-status-details");
            foreach (var sentence in _line.DetailSentences)
            {
                builder.OpenElement(12, "li");
                builder.AddContent(13, sentence);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        _line = CommentDraftStatusLineComposer.Compose(Draft);
    }

    private void ToggleDetails()
    {
        _showDetails = !_showDetails;
    }
}
