/*
 * Draws a loading placeholder for a changed-file group. It has a header with a title bar and a
 * badge, then Rows file rows, each with a name bar and two small count bars. Name widths cycle
 * through three values so the rows do not all look the same.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radar.App.Components.Shell;

namespace Radar.App.Components.Shared;

public class SkeletonFileRows : ComponentBase
{
    [Parameter]
    public int Rows { get; set; } = 6;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "changed-file-groups");
        builder.AddAttribute(2, "aria-busy", "true");
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "file-group-panel");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "file-group-header");
        builder.OpenComponent<Skeleton>(7);
        builder.AddComponentParameter(8, "Width", "7rem");
        builder.AddComponentParameter(9, "Height", "1rem");
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\r\n            ");
        builder.OpenComponent<Skeleton>(11);
        builder.AddComponentParameter(12, "CssClass", "skeleton-badge");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "file-group-list");
        // Sequence numbers repeat for every row, which Blazor allows inside a loop with a fixed
        // structure.
        for (var index = 0; index < Rows; index++)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "file-row");
            builder.OpenComponent<Skeleton>(18);
            builder.AddComponentParameter(19, "Width", RowWidth(index));
            builder.AddComponentParameter(20, "Height", "0.85rem");
            builder.CloseComponent();
            builder.AddMarkupContent(21, "\r\n                    ");
            builder.OpenComponent<Skeleton>(22);
            builder.AddComponentParameter(23, "Width", "2.4rem");
            builder.AddComponentParameter(24, "Height", "0.85rem");
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\r\n                    ");
            builder.OpenComponent<Skeleton>(26);
            builder.AddComponentParameter(27, "Width", "2.4rem");
            builder.AddComponentParameter(28, "Height", "0.85rem");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Cycles widths by index modulo 3: index 0 gives 60%, 1 gives 45%, 2 gives 72%, and index 4
    /// gives 4 % 3 = 1, so 45%.
    /// </summary>
    private static string RowWidth(int index)
    {
        return (index % 3) switch
        {
            0 => "60%",
            1 => "45%",
            _ => "72%",
        };
    }
}
