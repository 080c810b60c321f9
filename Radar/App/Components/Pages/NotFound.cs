/*
 * Renders a static page at /not-found inside MainLayout, setting the browser tab title through
 * PageTitle, then emitting fixed markup linking to the root and pull-requests pages.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Radar.App.Components.Layout;

namespace Radar.App.Components.Pages;

/// <summary>
/// Keeps this page out of interactive routing, so the server renders it statically.
/// </summary>
[ExcludeFromInteractiveRouting]
[Layout(typeof(MainLayout))]
[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 4 are fixed literals the renderer uses to diff frames.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Page Not Found \u2014 Diffsift");
        }
        ));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<section class=\"panel error-page\"><h1>Page not found</h1>\r\n    <p class=\"muted\">The page you are looking for does not exist or may have moved.</p>\r\n\r\n    <div class=\"button-row\"><a class=\"btn-primary\" href=\"/\">Go to Inbox</a>\r\n        <a class=\"btn-ghost\" href=\"/pull-requests\">Open Pull Requests</a></div></section>");
    }
}
