/*
 * Renders a page-scoped notice either as an always-visible section or, when Collapsible is set, as
 * a details element whose summary holds the title. Variant chooses both the CSS class and the ARIA
 * role, and both layouts share AddBody for their content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Radar.App.Components.Shell;

/// <summary>
/// Inline page-scoped notification.
/// </summary>
public class InlineBanner : ComponentBase
{
    [Parameter] public BannerVariant Variant { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Message { get; set; }

    /// <summary>
    /// Render as <c>&lt;details&gt;</c> with <see cref="Title"/> as summary and
    /// <see cref="ChildContent"/> (or <see cref="Message"/>) as body.
    /// </summary>
    [Parameter] public bool Collapsible { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Any variant not listed here falls back to the info class.
    /// </summary>
    private string VariantClass => Variant switch
    {
        BannerVariant.Success => "success",
        BannerVariant.Danger => "danger",
        BannerVariant.Warning => "warning",
        BannerVariant.Notice => "muted",
        _ => "info"
    };

    /// <summary>
    /// Warning and Danger get the assertive alert role; every other variant is announced politely
    /// as status.
    /// </summary>
    private string Role => Variant == BannerVariant.Warning || Variant == BannerVariant.Danger
        ? "alert"
        : "status";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Collapsible)
        {
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "notice collapsible " + VariantClass);
            builder.AddAttribute(2, "role", Role);

            builder.OpenElement(3, "summary");
            builder.OpenElement(4, "strong");
            builder.AddContent(5, Title);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "notice-body");
            AddBody(builder, 8);
            builder.CloseElement();

            builder.CloseElement();
            return;
        }

        // This branch uses sequence numbers from 20 up, apart from the collapsible range, so
        // toggling Collapsible does not pair unrelated elements when renders are diffed.
        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "notice " + VariantClass);
        builder.AddAttribute(22, "role", Role);

        // Unlike the collapsible summary, a blank title is left out entirely here.
        if (!string.IsNullOrWhiteSpace(Title))
        {
            builder.OpenElement(23, "strong");
            builder.AddContent(24, Title);
            builder.CloseElement();
        }

        AddBody(builder, 25);
        builder.CloseElement();
    }

    /// <summary>
    /// ChildContent takes precedence over Message, and nothing is rendered if both are empty.
    /// Sequences sequence to sequence+2 are used, so callers pass 8 and 25 to stay clear of their
    /// own numbers.
    /// </summary>
    private void AddBody(RenderTreeBuilder builder, int sequence)
    {
        if (ChildContent != null)
        {
            builder.AddContent(sequence, ChildContent);
        }
        else if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(sequence + 1, "span");
            builder.AddContent(sequence + 2, Message);
            builder.CloseElement();
        }
    }
}
