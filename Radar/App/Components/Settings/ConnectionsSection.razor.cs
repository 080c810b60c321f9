using Microsoft.AspNetCore.Components;
using Radar.App.Services;
using Radar.Application.Configuration;
using Radar.Domain.Settings;

namespace Radar.App.Components.Settings;

public partial class ConnectionsSection : ComponentBase
{
    [Inject] private IFeatureFlags Features { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;

    /// <summary>Preferred provider when both are available (e.g. "github" to open on the GitHub sub-tab).</summary>
    [Parameter] public string? InitialTab { get; set; }

    private bool _azure = true;
    private SourceControlProviderType? _activeKind;

    /// <summary>Whether the Azure DevOps connection sub-tab is shown.</summary>
    private bool IsAzure => _azure || !Features.GitHub;

    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(InitialTab))
        {
            var normalized = InitialTab.Trim().ToLowerInvariant();
            _azure = normalized is "azure-devops" or "azure" or "ado" or "azuredevops";
        }

        var settings = await SettingsService.LoadAsync();
        _activeKind = ConfigurationHealthService.ResolveSelectedSourceKind(settings);

        // Without an explicit tab, open on the source pull requests are read from.
        if (InitialTab is null && _activeKind == SourceControlProviderType.GitHub)
        {
            _azure = false;
        }
    }

    private void Select(bool azure) => _azure = azure;
}
