/*
 * Builds the app's side navigation by hand with a RenderTreeBuilder: a brand block with a logo and
 * version badge, a checkbox toggler, and a scrollable list of nav links followed by a compact
 * status indicator. The injected feature flags decide whether the Author Opinions link is
 * rendered, and the build-info provider supplies the version text. Each link goes through one
 * helper inside its own region. Every element carries the same scope attribute, whether it is
 * built by builder calls or written as raw markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Radar.App.Components.Shell;
using Radar.App.Services;
using Radar.Domain.Licensing;

namespace Radar.App.Components.Layout;

public class NavMenu : ComponentBase
{
    /// <summary>
    /// Scope attribute added to each element built through the builder. The same token is written
    /// literally inside every markup string below, so both kinds of element carry it.
    /// </summary>
    private const string CssScope = "b-vyxbolg8qk";

    /// <summary>
    /// Inline SVG logo passed as raw markup. It is not parsed into separate render frames and is
    /// emitted as-is on every render.
    /// </summary>
    private const string BrandMark =
        "<span class=\"brand-mark\" aria-hidden=\"true\" b-vyxbolg8qk><svg viewBox=\"0 0 28 28\" role=\"img\" b-vyxbolg8qk>" +
        "<circle cx=\"14\" cy=\"14\" r=\"10.5\" b-vyxbolg8qk></circle>" +
        "<circle cx=\"14\" cy=\"14\" r=\"3\" b-vyxbolg8qk></circle>" +
        "<path d=\"M14 14 22 8\" b-vyxbolg8qk></path>" +
        "<path d=\"M14 3.5v3M24.5 14h-3M14 24.5v-3M3.5 14h3\" b-vyxbolg8qk></path>" +
        "<path class=\"radar-sweep\" d=\"M14 14 21.8 8.3A9.6 9.6 0 0 1 23.4 14H14Z\" b-vyxbolg8qk></path></svg></span>";

    /// <summary>
    /// Path fragments only. AddNavItem wraps each one in an svg element with a 24 by 24 viewBox.
    /// </summary>
    private const string InboxIcon =
        "<path d=\"M4 6h16v12H4z\" b-vyxbolg8qk></path>" +
        "<path d=\"M4 13h5l1.5 2h3L15 13h5\" b-vyxbolg8qk></path>";

    private const string PullRequestsIcon =
        "<path d=\"M7 5a2 2 0 1 0 0 4 2 2 0 0 0 0-4Zm0 10a2 2 0 1 0 0 4 2 2 0 0 0 0-4Zm10-5a2 2 0 1 0 0 4 2 2 0 0 0 0-4Z\" b-vyxbolg8qk></path>" +
        "<path d=\"M7 9v6M9 7h3.5A4.5 4.5 0 0 1 17 11.5\" b-vyxbolg8qk></path>";

    private const string ReviewHistoryIcon =
        "<path d=\"M5 5h14v14H5z\" b-vyxbolg8qk></path>" +
        "<path d=\"M8 9h8M8 13h5M8 17h7\" b-vyxbolg8qk></path>";

    private const string AuthorOpinionsIcon =
        "<path d=\"M5 4h14v14H8l-3 3V4Z\" b-vyxbolg8qk></path>" +
        "<path d=\"M8 8h8M8 12h6M15 16l2 2 3-4\" b-vyxbolg8qk></path>";

    private const string SettingsIcon =
        "<path d=\"M12 3v3M12 18v3M4.2 7.5l2.6 1.5M17.2 15l2.6 1.5M19.8 7.5 17.2 9M6.8 15l-2.6 1.5\" b-vyxbolg8qk></path>" +
        "<path d=\"M12 8a4 4 0 1 0 0 8 4 4 0 0 0 0-8Z\" b-vyxbolg8qk></path>";

    [Inject]
    private IFeatureFlags Features { get; set; } = default!;

    [Inject]
    private IBuildInfoProvider BuildInfo { get; set; } = default!;

    // The version of the executable, plus build metadata when the build was
    // stamped with it. Falls back to the plain assembly version otherwise.
    private string? FullVersion =>
        BuildInfo.InformationalVersion
            ?? typeof(Program).Assembly.GetName().Version?.ToString();

    // The version rendered under the wordmark. Strips everything from the
    // first '+' onwards so the nav stays short.
    private string VersionBadge
    {
        get
        {
            var raw = FullVersion;
            // Null, empty or whitespace-only versions all show the fallback label instead of a
            // bare "v".
            if (string.IsNullOrWhiteSpace(raw))
                return "dev build";

            // Example: "1.4.0+abc123" gives index 5 and the badge "v1.4.0". A '+' at index 0 is
            // not treated as a separator, so "+abc" yields "v+abc".
            var plusIndex = raw.IndexOf('+', StringComparison.Ordinal);
            return "v" + (plusIndex > 0 ? raw[..plusIndex] : raw);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site so the renderer can diff frames across
        // renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brand-block");
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "a");
        builder.AddAttribute(4, "class", "brand");
        builder.AddAttribute(5, "href");
        builder.AddAttribute(6, CssScope);
        builder.AddMarkupContent(7, BrandMark);
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, CssScope);
        builder.AddMarkupContent(10, "<strong b-vyxbolg8qk>Diffsift</strong>");
        builder.OpenElement(11, "small");
        // When FullVersion is null the builder omits the title attribute, so a tooltip appears
        // only when a version string exists.
        builder.AddAttribute(12, "title", FullVersion);
        builder.AddAttribute(13, CssScope);
        builder.AddContent(14, VersionBadge);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "<input type=\"checkbox\" title=\"Navigation menu\" class=\"navbar-toggler\" b-vyxbolg8qk>");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "nav-scrollable");
        // Inline script: a click anywhere in the scrollable area clicks the toggler checkbox,
        // which flips its checked state.
        builder.AddAttribute(18, "onclick", "document.querySelector('.navbar-toggler').click()");
        builder.AddAttribute(19, CssScope);
        builder.OpenElement(20, "nav");
        builder.AddAttribute(21, "class", "nav flex-column");
        builder.AddAttribute(22, CssScope);

        // Inbox points at the empty relative path and uses NavLinkMatch.All. With the default
        // Prefix match it would show as active on every page, since every URL begins with the base
        // path.
        AddNavItem(builder, 23, "", InboxIcon, "Inbox", NavLinkMatch.All);
        AddNavItem(builder, 24, "pull-requests", PullRequestsIcon, "Pull Requests");
        AddNavItem(builder, 25, "reviews", ReviewHistoryIcon, "Review History");
        // When the flag is off, no frame with sequence 26 is produced, and the other links keep
        // their own numbers.
        if (Features.AuthorOpinions)
        {
            AddNavItem(builder, 26, "author-opinions", AuthorOpinionsIcon, "Author Opinions");
        }
        AddNavItem(builder, 27, "settings", SettingsIcon, "Settings");

        builder.CloseElement();

        // Opened after the nav closes but before the scrollable div closes, so the indicator sits
        // below the links inside the same container.
        builder.OpenComponent<StatusIndicator>(28);
        builder.AddComponentParameter(29, "Compact", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The region lets the inner sequence numbers restart at 0 on every call. Each caller passes a
    /// distinct outer sequence so the diff can tell the links apart.
    /// </summary>
    private static void AddNavItem(
        RenderTreeBuilder builder,
        int sequence,
        string href,
        string iconPaths,
        string label,
        NavLinkMatch match = NavLinkMatch.Prefix)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item");
        builder.AddAttribute(2, CssScope);
        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", "nav-link");
        builder.AddComponentParameter(5, "href", href);
        builder.AddComponentParameter(6, "Match", match);
        // ChildContent is passed as a fragment: the icon paths go inside the span and svg wrapper,
        // with the label concatenated after them into one markup string.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(8,
                "<span class=\"nav-icon\" aria-hidden=\"true\" b-vyxbolg8qk><svg viewBox=\"0 0 24 24\" role=\"img\" b-vyxbolg8qk>" +
                iconPaths +
                "</svg></span>\r\n                " + label + "\r\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
