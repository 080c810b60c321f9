/*
 * Renders an in-page link to Anchor that keeps the current path and scrolls with a script call
 * instead of navigating.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Radar.App.Components.Shared;

public class SectionLink : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public string Anchor { get; set; } = string.Empty;

    [Parameter]
    public RenderFragment ChildContent { get; set; } = null!;

    /// <summary>
    /// Strips the query and any existing fragment from the base-relative path, so
    /// "settings?tab=2#old" with Anchor "x" becomes "settings#x".
    /// </summary>
    private string Href
    {
        get
        {
            var basePath = Navigation.ToBaseRelativePath(Navigation.Uri);
            var queryIndex = basePath.IndexOfAny(['?', '#']);
            var path = queryIndex < 0 ? basePath : basePath[..queryIndex];
            return $"{path}#{Anchor}";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", Href);
        // preventDefault stops the href navigation and a global radarScrollToElement function
        // scrolls instead. The href still works for copying the link or opening it in a new tab.
        builder.AddAttribute(2, "onclick", $"event.preventDefault(); window.radarScrollToElement('{Anchor}');");
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
