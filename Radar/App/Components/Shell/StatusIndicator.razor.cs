/*
 * Shows which AI provider and model are active and whether code may leave the machine, as a
 * compact sidebar block or a full context line. Settings load at initialization and again on every
 * navigation, so the three label fields are state shared between LoadAsync and BuildRenderTree.
 * Status-code and 404 pages skip both loading and rendering. The navigation subscription made in
 * OnInitializedAsync is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Radar.Domain.Licensing;
using Radar.Domain.Settings;

namespace Radar.App.Components.Shell;

public class StatusIndicator : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISettingsService SettingsService { get; set; } = default!;
    [Inject] private IRadarEnvironment RadarEnvironment { get; set; } = default!;
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Defaults stay shown until a provider is found; an empty provider list leaves the labels as
    /// they were but resets _external to false.
    /// </summary>
    private string _providerLabel = "No provider";
    private string _modelLabel = "—";
    private bool _external;

    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// A null HttpContext makes this false, so renders without one always load and draw.
    /// </summary>
    private bool IsStatusCodePage =>
        HttpContext is not null &&
        (HttpContext.Features.Get<IStatusCodeReExecuteFeature>() is not null ||
         HttpContext.Response.StatusCode == 404);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (IsStatusCodePage)
        {
            return;
        }

        // The two layouts use separate sequence numbers, 0–9 and 10–22, so the renderer can tell
        // them apart when Compact changes.
        if (Compact)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sidebar-status");
            builder.OpenElement(2, "span");
            // Concatenating null leaves "status-dot " with a trailing space and no modifier when
            // local.
            builder.AddAttribute(3, "class", "status-dot " + (_external ? "external" : null));
            builder.CloseElement();
            builder.AddMarkupContent(4, "\r\n        ");
            builder.OpenElement(5, "strong");
            builder.AddContent(6, _providerLabel);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n        ");
            builder.OpenElement(8, "small");
            builder.AddContent(9, _external ? "External — code may leave this machine" : "Local only — no external calls");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "context-line");
        builder.AddMarkupContent(12, "<span>Provider</span>\r\n        ");
        builder.OpenElement(13, "strong");
        builder.AddContent(14, _providerLabel);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n        ");
        builder.AddMarkupContent(16, "<span>Model</span>\r\n        ");
        builder.OpenElement(17, "strong");
        builder.AddContent(18, _modelLabel);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n        ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "privacy-badge " + (_external ? "external" : null));
        builder.AddContent(22, _external ? "EXTERNAL" : "LOCAL ONLY");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        if (IsStatusCodePage)
        {
            return;
        }

        // Subscribing here lets later navigations refresh the labels.
        Navigation.LocationChanged += OnLocationChanged;
        await LoadAsync();
    }

    /// <summary>
    /// InvokeAsync runs the reload on the renderer's context; an ObjectDisposedException from a
    /// torn-down component is swallowed so it cannot escape this async void handler.
    /// </summary>
    private async void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs args)
    {
        try
        {
            await InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task LoadAsync()
    {
        var settings = await SettingsService.LoadAsync();
        var providers = settings.GenAi.Providers;
        // Outside development, Mock providers are removed first, so they can never be chosen or
        // shown there.
        if (!RadarEnvironment.IsDevelopment)
        {
            providers = providers.Where(p => p.Type != GenAiProviderType.Mock).ToList();
        }
        // Prefers the configured default name, then the first enabled provider, then the first in
        // the list; e.g. an unknown default with none enabled picks the first entry.
        var provider = providers.FirstOrDefault(p => p.Name == settings.GenAi.DefaultProviderName)
                       ?? providers.FirstOrDefault(p => p.IsEnabled)
                       ?? providers.FirstOrDefault();
        if (provider is not null)
        {
            _providerLabel = provider.Name;
            // Model wins over DeploymentName, and a dash shows when both are blank.
            _modelLabel = !string.IsNullOrWhiteSpace(provider.Model)
                ? provider.Model
                : (!string.IsNullOrWhiteSpace(provider.DeploymentName) ? provider.DeploymentName : "—");
        }
        _external = provider?.CodeMayLeaveMachine ?? false;
    }

    public void Dispose() => Navigation.LocationChanged -= OnLocationChanged;
}
