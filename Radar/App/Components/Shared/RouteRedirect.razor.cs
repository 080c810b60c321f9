/*
 * On initialization, redirects to Target while carrying over the current query string. It replaces
 * the history entry so going back does not land on this route again.
 */
using Microsoft.AspNetCore.Components;

namespace Radar.App.Components.Shared;

public class RouteRedirect : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Parameter]
    public string Target { get; set; } = "/";

    protected override void OnInitialized()
    {
        var query = new Uri(Navigation.Uri).Query;
        var destination = Target;
        // A bare "?" (length 1) is skipped. For example, Target "/a?x=1" with current "?y=2"
        // becomes "/a?x=1&y=2". Only Query is read, so any fragment is dropped.
        if (!string.IsNullOrEmpty(query) && query.Length > 1)
        {
            var queryString = query.TrimStart('?');
            destination += Target.Contains('?') ? "&" + queryString : "?" + queryString;
        }

        Navigation.NavigateTo(destination, forceLoad: false, replace: true);
    }
}
