/*
 * Renders a button with an optional text label and an icon. A click is forwarded to the owner's
 * OnClick callback; the component opens nothing itself. The parameters control styling,
 * propagation of the click, the disabled state and whether the visible label is dropped in favour
 * of the icon alone.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Radar.App.Components.Shell;

/// <summary>
/// A small button for opening a URL in the user's real browser window. The
/// owner performs the hand-off in <see cref="OnClick"/>.
/// </summary>
public class ExternalLink : ComponentBase {
    [Parameter] public string Label { get; set; } = "Open";
    [Parameter] public string CssClass { get; set; } = "btn-secondary";
    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public bool StopPropagation { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool IconOnly { get; set; }

    /// <summary>
    /// For example, a Label of "Open" gives "Open — opens externally in your browser".
    /// </summary>
    private string AriaLabel => Label + " — opens externally in your browser";

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // With the defaults and IconOnly set, the class is "btn-secondary external-link
        // icon-only".
        builder.AddAttribute(2, "class", CssClass + " external-link " + (IconOnly ? "icon-only" : null));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // When set, a click here does not reach a parent element's click handler, such as a
        // clickable row.
        builder.AddEventStopPropagationAttribute(4, "onclick", StopPropagation);
        builder.AddAttribute(5, "disabled", Disabled);
        // An icon-only button has no visible text, so the tooltip carries the full accessible
        // label.
        builder.AddAttribute(6, "title", IconOnly ? AriaLabel : "Opens in your browser");
        builder.AddAttribute(7, "aria-label", AriaLabel);
        if (!IconOnly) {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "external-link-label");
            builder.AddContent(10, Label);
            builder.CloseElement();
        }
        // The icon is hidden from assistive technology, so screen readers announce only the
        // aria-label.
        builder.AddMarkupContent(11, "<svg class=\"external-link-icon\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M14 4h6v6M20 4l-8.5 8.5M19 13v5a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2h5\"></path></svg>");
        builder.CloseElement();
    }
}
