/*
 * Picks CSS badge classes and a text label for categories, severities, specificities and comment
 * coverage status. The first three delegate to ReviewPalette.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radar.App.Components.Shared;
using Radar.Application;
using Radar.Domain;
using Radar.Domain.Comments;
using Radar.Domain.Diffs;
using Radar.Domain.Reviews;
using Radar.Persistence;

namespace Radar.App.Components.Pages;

public partial class ReviewPreview
{
    private string? CategoryBadgeClass(string? category) =>
        ReviewPalette.CategoryBadgeClass(category);

    private string? SeverityBadgeClass(string? severity) =>
        ReviewPalette.SeverityBadgeClass(severity);

    private string? SpecificityBadgeClass(string? specificity) =>
        ReviewPalette.SpecificityBadgeClass(specificity);

    /// <summary>
    /// StaleContext and DraftOnly get their own classes, and every other coverage status uses
    /// "category-badge".
    /// </summary>
    private static string CoverageBadgeClass(CommentDraft draft) =>
        draft.CoverageStatus switch
        {
            CommentCoverageCueStatus.StaleContext => "severity-badge",
            CommentCoverageCueStatus.DraftOnly => "source-status-badge",
            _ => "category-badge"
        };

    /// <summary>
    /// Appends the confidence only when it is set, for example "StaleContext - High", or just
    /// "DraftOnly".
    /// </summary>
    private static string CoverageLabel(CommentDraft draft)
    {
        var confidence = draft.CoverageConfidence is null
            ? string.Empty
            : $" - {draft.CoverageConfidence}";
        return $"{draft.CoverageStatus}{confidence}";
    }
}
