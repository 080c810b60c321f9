/*
 * Shows a header and a Filters toggle button above a panel of filter controls. Clicking the button
 * flips a single expanded flag, which drives the caret, the aria-expanded state and the panel's
 * hidden attribute. The panel stays in the render tree while collapsed, so child filter components
 * are not torn down. When collapsed, a badge shows how many filters are active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Radar.App.Components.Shell;

/// <summary>
/// A compact, expand/collapse container for a page's secondary filter controls.
/// </summary>
public class CollapsibleFilters : ComponentBase {
    [Parameter] public RenderFragment? Header { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public int ActiveCount { get; set; }
    [Parameter] public bool InitiallyExpanded { get; set; }

    private bool _expanded;
    /// <summary>
    /// Eight hex characters from a fresh GUID give each instance its own id. This lets
    /// aria-controls point to the right panel when several of these are on one page.
    /// </summary>
    private readonly string _panelId = "adv-filters-" + Guid.NewGuid().ToString("N")[..8];

    protected override void OnInitialized() {
        // Read once at initialisation, so a later change to the parameter does not re-expand or
        // collapse the panel.
        _expanded = InitiallyExpanded;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "filter-collapse");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "filter-collapse-bar");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "filter-collapse-header");
        builder.AddContent(6, Header);
        builder.CloseElement();

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "filter-toggle");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(11, "aria-expanded", _expanded ? "true" : "false");
        builder.AddAttribute(12, "aria-controls", _panelId);
        builder.AddMarkupContent(13, "<span>Filters</span>");
        // The badge appears only when the panel is collapsed and the count is positive. With 3
        // active filters it shows "3", and its label reads "3 advanced filters applied".
        if (!_expanded && ActiveCount > 0) {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "active-filter-badge");
            builder.AddAttribute(16, "aria-label", $"{ActiveCount} advanced filters applied");
            builder.AddContent(17, ActiveCount);
            builder.CloseElement();
        }
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "filter-toggle-caret");
        builder.AddAttribute(20, "aria-hidden", "true");
        builder.AddContent(21, _expanded ? "▾" : "▸");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "id", _panelId);
        builder.AddAttribute(24, "class", "advanced-filter-collapsible");
        // Hiding the panel instead of skipping it keeps the child content mounted and its state
        // intact.
        builder.AddAttribute(25, "hidden", !_expanded);
        builder.AddContent(26, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Blazor re-renders after this handler returns, which updates the caret, the badge and the
    /// panel.
    /// </summary>
    private void Toggle() {
        _expanded = !_expanded;
    }
}
