/*
 * Draws a loading placeholder for a pull request detail page. It has a header with a breadcrumb
 * showing the requested id, a main workspace with tab bars and file rows, and a side rail of three
 * panels. Every size is a fixed string passed to Skeleton; only PullRequestId varies between
 * renders. The header and the nested SkeletonFileRows both set aria-busy so assistive technology
 * treats them as loading.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radar.App.Components.Shell;

namespace Radar.App.Components.Shared;

public class PullRequestDetailSkeleton : ComponentBase
{
    /// <summary>
    /// Defaults to 0, so the breadcrumb shows "0" when the parent supplies no id.
    /// </summary>
    [Parameter]
    public int PullRequestId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "pr-detail-header");
        builder.AddAttribute(2, "aria-busy", "true");
        builder.OpenElement(3, "div");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "breadcrumb-line");
        // A fixed relative href, resolved against the page's base address and added as raw markup.
        builder.AddMarkupContent(6, "<a href=\"pull-requests\">Pull Requests</a> ");
        builder.AddMarkupContent(7, "<span>/</span> ");
        builder.AddContent(8, PullRequestId);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n        ");
        builder.OpenComponent<Skeleton>(10);
        builder.AddComponentParameter(11, "Width", "26rem");
        builder.AddComponentParameter(12, "Height", "1.6rem");
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "skeleton-stack");
        builder.OpenComponent<Skeleton>(16);
        builder.AddComponentParameter(17, "Width", "34rem");
        builder.AddComponentParameter(18, "Height", "0.85rem");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n        ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "detail-status-row");
        // Six badge placeholders. Reusing sequence numbers 22 and 23 inside the loop is normal
        // Blazor practice, and the fixed count means no keys are needed to match items between
        // renders.
        for (var badge = 0; badge < 6; badge++)
        {
            builder.OpenComponent<Skeleton>(22);
            builder.AddComponentParameter(23, "CssClass", "skeleton-badge");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n    ");
        builder.OpenComponent<Skeleton>(25);
        builder.AddComponentParameter(26, "Width", "9rem");
        builder.AddComponentParameter(27, "Height", "2.1rem");
        builder.CloseComponent();
        builder.CloseElement();

        // The component has two root siblings, the header and the workspace section, separated by
        // this whitespace.
        builder.AddMarkupContent(28, "\r\n\r\n");

        builder.OpenElement(29, "section");
        builder.AddAttribute(30, "class", "pr-detail-workspace pr-detail-page-workspace");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "pr-detail-main");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "detail-tabs");
        // Four tab placeholders in the tab strip.
        for (var tab = 0; tab < 4; tab++)
        {
            builder.OpenComponent<Skeleton>(35);
            builder.AddComponentParameter(36, "CssClass", "skeleton-tab");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n        ");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "panel pr-detail-panel");
        // Uses SkeletonFileRows with its default row count.
        builder.OpenComponent<SkeletonFileRows>(40);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n\r\n    ");

        builder.OpenElement(42, "aside");
        builder.AddAttribute(43, "class", "review-side-rail");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "panel");
        builder.OpenComponent<Skeleton>(46);
        builder.AddComponentParameter(47, "Width", "10rem");
        builder.AddComponentParameter(48, "Height", "1rem");
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\r\n            ");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "skeleton-stack");
        // Four full-width text lines under the first rail panel's title bar.
        for (var line = 0; line < 4; line++)
        {
            builder.OpenComponent<Skeleton>(52);
            builder.AddComponentParameter(53, "Width", "100%");
            builder.AddComponentParameter(54, "Height", "0.85rem");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n        ");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "panel");
        builder.OpenComponent<Skeleton>(58);
        builder.AddComponentParameter(59, "Width", "8rem");
        builder.AddComponentParameter(60, "Height", "1rem");
        builder.CloseComponent();
        builder.AddMarkupContent(61, "\r\n            ");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "skeleton-stack");
        // Three bars in decreasing widths (100%, 70%, 55%) under the second panel's title bar.
        builder.OpenComponent<Skeleton>(64);
        builder.AddComponentParameter(65, "Width", "100%");
        builder.AddComponentParameter(66, "Height", "0.6rem");
        builder.CloseComponent();
        builder.AddMarkupContent(67, "\r\n                ");
        builder.OpenComponent<Skeleton>(68);
        builder.AddComponentParameter(69, "Width", "70%");
        builder.AddComponentParameter(70, "Height", "0.85rem");
        builder.CloseComponent();
        builder.AddMarkupContent(71, "\r\n                ");
        builder.OpenComponent<Skeleton>(72);
        builder.AddComponentParameter(73, "Width", "55%");
        builder.AddComponentParameter(74, "Height", "0.85rem");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\r\n        ");
        builder.OpenElement(76, "div");
        // The action panel holds two full-width bars that are taller than the text lines.
        builder.AddAttribute(77, "class", "panel review-action-panel");
        builder.OpenComponent<Skeleton>(78);
        builder.AddComponentParameter(79, "Width", "100%");
        builder.AddComponentParameter(80, "Height", "2.4rem");
        builder.CloseComponent();
        builder.AddMarkupContent(81, "\r\n            ");
        builder.OpenComponent<Skeleton>(82);
        builder.AddComponentParameter(83, "Width", "100%");
        builder.AddComponentParameter(84, "Height", "2.1rem");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
