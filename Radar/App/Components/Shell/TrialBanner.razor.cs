/*
 * Shows a trial banner with days left, or an expired-trial notice, both linking to license
 * settings. Status is fetched once at initialization; any other status, an error page or a failed
 * lookup renders nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Radar.Domain.Licensing;

namespace Radar.App.Components.Shell;

public class TrialBanner : ComponentBase
{
    [Inject] private ILicenseStateService LicenseState { get; set; } = default!;
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    private LicenseStatus? _status;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Matches only a non-null status of kind Trial; e.g. a TrialDaysRemaining of 1 renders
        // "Trial — 1 day left".
        if (_status is { Kind: LicenseStatusKind.Trial })
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "trial-banner");
            builder.AddAttribute(2, "role", "status");
            builder.OpenElement(3, "span");
            builder.AddMarkupContent(4, "Trial — ");
            builder.AddContent(5, _status.TrialDaysRemaining);
            builder.AddContent(6, " ");
            builder.AddContent(7, DayWord(_status.TrialDaysRemaining));
            builder.AddContent(8, " left");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n        ");
            builder.AddMarkupContent(10, "<span class=\"trial-banner-divider\">·</span>\r\n        ");
            builder.AddMarkupContent(11, "<a href=\"/settings/license\">Enter license</a>");
            builder.CloseElement();
            return;
        }

        if (_status is { Kind: LicenseStatusKind.TrialExpired })
        {
            builder.AddMarkupContent(12, "<div class=\"trial-banner trial-banner-expired\" role=\"status\"><span>Your 14-day trial has ended. History, packs, and settings stay available.</span>\r\n        <span class=\"trial-banner-divider\">·</span>\r\n        <a href=\"/settings/license\">Enter license</a></div>");
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // On status-code re-execution or 404 the lookup is skipped, leaving _status null so
        // nothing renders.
        if (HttpContext is not null &&
            (HttpContext.Features.Get<IStatusCodeReExecuteFeature>() is not null ||
             HttpContext.Response.StatusCode == 404))
        {
            return;
        }

        try
        {
            _status = await LicenseState.GetStatusAsync();
        }
        catch
        {
            _status = null;
        }
    }

    /// <summary>
    /// Null or any value other than 1 gives the plural, e.g. 0 gives "days".
    /// </summary>
    private static string DayWord(int? days) => days == 1 ? "day" : "days";
}
