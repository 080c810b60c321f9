/*
 * Shows the validation messages for one settings section, followed by errors from other sections
 * with a note that they still block saving. Both lists come from ValidationSummaryScope, filtered
 * by Messages and SectionPrefixes. The properties recompute on every read, so each render filters
 * each list twice, once for the empty check and once for the loop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radar.Application.Configuration;
using Radar.Domain.Validation;

namespace Radar.App.Components.Shared;

public class RadarValidationSummary : ComponentBase
{
    [Parameter]
    public IReadOnlyList<ValidationMessage> Messages { get; set; } = Array.Empty<ValidationMessage>();

    [Parameter]
    public IReadOnlyList<string> SectionPrefixes { get; set; } = Array.Empty<string>();

    private IReadOnlyList<ValidationMessage> SectionMessages =>
        ValidationSummaryScope.SectionMessages(Messages, SectionPrefixes);

    private IReadOnlyList<ValidationMessage> OtherSectionErrors =>
        ValidationSummaryScope.OtherSectionErrors(Messages, SectionPrefixes);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When both lists are empty, the early return renders nothing at all rather than an empty
        // panel.
        if (SectionMessages.Count == 0 && OtherSectionErrors.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel validation-panel");
        builder.AddMarkupContent(2, "<div class=\"panel-header\"><h2>Validation summary</h2></div>\r\n        ");
        builder.OpenElement(3, "ul");
        builder.AddAttribute(4, "class", "message-list");
        foreach (var message in SectionMessages)
        {
            builder.OpenElement(5, "li");
            // The severity text, lowercased, becomes the item's CSS class, so "Error" yields class
            // "error".
            builder.AddAttribute(6, "class", message.Severity.ToLowerInvariant());
            builder.OpenElement(7, "strong");
            builder.AddContent(8, message.Code);
            builder.AddContent(9, " ");
            builder.AddContent(10, message.Severity);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n                    ");
            builder.OpenElement(12, "span");
            builder.AddContent(13, message.Field);
            builder.AddContent(14, ": ");
            builder.AddContent(15, message.Message);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Other-section errors repeat the same layout as section messages. They add a muted line
        // naming the section they came from, derived from the message's Field.
        foreach (var error in OtherSectionErrors)
        {
            builder.OpenElement(16, "li");
            builder.AddAttribute(17, "class", error.Severity.ToLowerInvariant());
            builder.OpenElement(18, "strong");
            builder.AddContent(19, error.Code);
            builder.AddContent(20, " ");
            builder.AddContent(21, error.Severity);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n                    ");
            builder.OpenElement(23, "span");
            builder.AddContent(24, error.Field);
            builder.AddContent(25, ": ");
            builder.AddContent(26, error.Message);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n                    ");
            builder.OpenElement(28, "small");
            builder.AddAttribute(29, "class", "muted");
            builder.AddContent(30, "From the ");
            builder.AddContent(31, ValidationSummaryScope.SectionLabel(error.Field));
            builder.AddMarkupContent(32, " settings — errors anywhere block saving.");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
