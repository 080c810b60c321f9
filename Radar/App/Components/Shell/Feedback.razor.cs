using Microsoft.AspNetCore.Components;

namespace Radar.App.Components.Shell;

/// <summary>
/// Spinner + label for async fetches that block page content.
/// </summary>
public class LoadingState : ComponentBase
{
    private string? MinHeightStyle =>
        Inline || string.IsNullOrWhiteSpace(MinHeight) ? null : $"min-height:{MinHeight};";

    [Parameter] public bool Inline { get; set; }
    [Parameter] public string Label { get; set; } = "Loading…";

    /// <summary>
    /// CSS min-height when <see cref="Inline"/> is false (reserves vertical space).
    /// </summary>
    [Parameter] public string MinHeight { get; set; } = "8rem";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "loading-state " + (Inline ? "inline" : null));
        builder.AddAttribute(2, "style", MinHeightStyle);
        builder.AddAttribute(3, "role", "status");
        builder.AddAttribute(4, "aria-live", "polite");
        builder.AddMarkupContent(5, "<span class=\"loading-spinner\" aria-hidden=\"true\"></span>");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "loading-label");
        builder.AddContent(8, Label);
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// Placeholder strip shown while content loads.
/// </summary>
public class Skeleton : ComponentBase
{
    /// <summary>
    /// Optional width for the skeleton strip (e.g. <c>100%</c>, <c>4rem</c>).
    /// </summary>
    [Parameter] public string? Width { get; set; }

    /// <summary>
    /// Extra CSS class appended after <c>skeleton</c>.
    /// </summary>
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder) {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "skeleton " + CssClass);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.CloseElement();
    }

    private string? Style
    {
        get
        {
            var w = string.IsNullOrWhiteSpace(Width) ? null : $"width:{Width};";
            var h = string.IsNullOrWhiteSpace(Height) ? null : $"height:{Height};";
            return (w == null && h == null) ? null : w + h;
        }
    }
    [Parameter] public string? Height { get; set; }
}
