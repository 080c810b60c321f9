/*
 * Code-behind for a Blazor page that edits the list of GenAI providers held in the app settings.
 * On start it loads the provider catalogue and the saved settings, then copies each saved provider
 * into a mutable edit model and selects the default one. Adding, deleting, changing a type or
 * setting the default re-runs validation against a throwaway settings copy. Saving persists the
 * settings first, and only then writes API keys to the secret store and reloads. Testing a
 * provider saves first and runs only when that save left a success status.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Radar.Application.GenAI;
using Radar.Application.Reviews;
using Radar.App.Components.Shared;
using Radar.Domain.GenAI;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using Radar.Domain.Validation;

namespace Radar.App.Components.Pages;

public partial class Providers
{
    [Inject]
    private ILogger<Providers> Logger { get; set; } = default!;

    [Inject]
    private IProviderConfigurationValidator ProviderValidator { get; set; } = default!;

    [Inject]
    private IProviderConnectivityService ConnectivityService { get; set; } = default!;

    [Inject]
    private IGenAiProviderCatalogue ProviderCatalogue { get; set; } = default!;

    [Inject]
    private ISecretRedactor SecretRedactor { get; set; } = default!;

    [Inject]
    private ISecretStore SecretStore { get; set; } = default!;

    [Inject]
    private ISettingsService SettingsService { get; set; } = default!;

    /// <summary>
    /// Null until LoadAsync finishes; SaveAsync returns early and RefreshValidation clears messages
    /// while it is null.
    /// </summary>
    private RadarSettings? _settings;
    private IReadOnlyList<GenAiProviderDescriptor> _catalogue = [];
    /// <summary>
    /// Working copy that the page edits; LoadAsync clears and refills it in place, and nothing
    /// reaches settings until SaveAsync.
    /// </summary>
    private readonly List<ProviderEditModel> _providers = [];
    private ProviderConnectivityTestResult? _testResult;
    private IReadOnlyList<ValidationMessage> _validation = [];
    private string? _defaultProviderName;
    private const string ApiKeyHint = "Paste an API key";
    private string _apiKeyPlaceholder = ApiKeyHint;
    /// <summary>
    /// Key typed for the selected provider only; selecting, type changes and secret refreshes clear
    /// it, and SaveAsync writes it only for the selected provider.
    /// </summary>
    private string? _apiKey;
    private string? _statusMessage;
    private string _statusClass = "notice";
    private bool _busy;
    /// <summary>
    /// Stays true until the first LoadAsync completes.
    /// </summary>
    private bool _loading = true;

    private ProviderEditModel? SelectedProvider { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // The catalogue must be loaded before LoadAsync, because RefreshSecretStatusAsync looks up
        // descriptors in it.
        _catalogue = await ProviderCatalogue.GetAvailableProvidersAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _settings = await SettingsService.LoadAsync();
        _defaultProviderName = _settings.GenAi.DefaultProviderName;
        _providers.Clear();
        _providers.AddRange(_settings.GenAi.Providers.Select(ToEditModel));
        // Matching is case-insensitive, so a default of "Local" selects a provider named "local";
        // with no match the first provider is chosen, and with none SelectedProvider is null.
        SelectedProvider = _providers.FirstOrDefault(provider => string.Equals(provider.Name, _defaultProviderName, StringComparison.OrdinalIgnoreCase))
            ?? _providers.FirstOrDefault();
        await RefreshSecretStatusAsync();
        RefreshValidation();
        _loading = false;
    }

    private void AddProvider()
    {
        // Prefers an Ollama entry, then any local provider, then the first entry; First throws if
        // the catalogue is empty.
        var descriptor = _catalogue.FirstOrDefault(provider => provider.Type == GenAiProviderType.Ollama)
            ?? _catalogue.FirstOrDefault(provider => provider.IsLocalProvider)
            ?? _catalogue.First();

        var name = UniqueName(descriptor.DisplayName);
        var provider = new ProviderEditModel
        {
            OriginalName = name,
            Name = name,
            Type = descriptor.Type,
            BaseUrl = descriptor.DefaultBaseUrl,
            Model = descriptor.DefaultModel,
            ContextWindow = descriptor.DefaultContextWindow,
            MaxOutputTokens = GenAiDefaults.MaxOutputTokens,
            Temperature = 0.1m,
            TimeoutSeconds = 120,
            CodeMayLeaveMachine = !descriptor.IsLocalProvider,
            IsEnabled = true
        };

        _providers.Add(provider);
        SelectedProvider = provider;
        _testResult = null;
        RefreshValidation();
    }

    private async void SelectProvider(ProviderEditModel provider)
    {
        // StateHasChanged is called explicitly after the secret lookup so the new placeholder
        // renders.
        SelectedProvider = provider;
        _testResult = null;
        await RefreshSecretStatusAsync();
        StateHasChanged();
    }

    private void ApplyTypeDefaults()
    {
        if (SelectedProvider is null)
            return;

        // Unknown types get a descriptor with null defaults, so the ?? keeps the current URL and
        // model, and ContextWindow is filled only when still empty.
        var descriptor = DescriptorFor(SelectedProvider.Type);
        SelectedProvider.BaseUrl = descriptor.DefaultBaseUrl ?? SelectedProvider.BaseUrl;
        SelectedProvider.Model = descriptor.DefaultModel ?? SelectedProvider.Model;
        SelectedProvider.ContextWindow ??= descriptor.DefaultContextWindow;
        SelectedProvider.CodeMayLeaveMachine = !descriptor.IsLocalProvider;
        // Any typed key is discarded, so it will not be written on the next save.
        _apiKey = null;
        _testResult = null;
        RefreshValidation();
    }

    /// <summary>
    /// Only these four types keep PreferJsonOutput; ToSettings stores null for every other type.
    /// </summary>
    private static bool SupportsJsonPreference(GenAiProviderType type)
        => type is GenAiProviderType.OpenAiCompatible or GenAiProviderType.OpenAi
            or GenAiProviderType.AzureOpenAi or GenAiProviderType.Anthropic;

    private async Task SaveAsync()
    {
        if (_settings is null)
            return;

        _busy = true;
        try
        {
            var providers = _providers.Select(ToSettings).ToArray();
            var updated = _settings with
            {
                GenAi = new GenAiSettings(_defaultProviderName ?? providers.First().Name, providers)
            };

            var result = await SettingsService.SaveAsync(updated);
            // Save-result messages and validator messages are merged, and Distinct drops those
            // equal under ValidationMessage's default equality.
            _validation = result.Validation.Messages
                .Concat(ProviderValidator.Validate(updated))
                .Distinct()
                .ToArray();

            // Secrets are written only after the settings save succeeded and no message has
            // severity "Error".
            if (result.Succeeded && !_validation.Any(message => message.Severity == "Error"))
            {
                foreach (var provider in _providers)
                    await SaveSecretAsync(provider);

                // After reloading, OriginalName is synced to Name so the next save does not
                // migrate secrets for renames already handled.
                _settings = await SettingsService.LoadAsync();
                foreach (var provider in _providers)
                    provider.OriginalName = provider.Name;

                _statusClass = "notice success";
                _statusMessage = "Provider settings saved.";
                Logger.LogInformation("Provider settings saved.");
                // Also clears _apiKey and shows the stored-key placeholder for the selection.
                await RefreshSecretStatusAsync();
            }
            else
            {
                _statusClass = "notice warning";
                _statusMessage = result.Message;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Provider settings save failed.");
            _statusClass = "notice danger";
            // The exception text is shown directly in the status line.
            _statusMessage = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task TestSelectedAsync()
    {
        if (SelectedProvider is null)
            return;

        // Saving first means the connectivity test runs against the persisted configuration, which
        // is looked up by name.
        await SaveAsync();
        if (_validation.Any(message => message.Severity == "Error"))
        {
            _statusClass = "notice warning";
            _statusMessage = "Fix provider validation errors before testing.";
            return;
        }

        // The "notice success" class is the only sign that SaveAsync completed its success branch.
        if (_statusClass != "notice success")
            return;

        _busy = true;
        try
        {
            _testResult = await ConnectivityService.TestProviderAsync(SelectedProvider.Name);
        }
        finally
        {
            _busy = false;
        }
    }

    private void SetDefault()
    {
        if (SelectedProvider is not null)
        {
            _defaultProviderName = SelectedProvider.Name;
            RefreshValidation();
        }
    }

    private void DeleteSelected()
    {
        // The last remaining provider can never be deleted.
        if (SelectedProvider is null || _providers.Count == 1)
            return;

        var deleted = SelectedProvider;
        _providers.Remove(deleted);
        SelectedProvider = _providers.FirstOrDefault();
        // If the deleted provider was the default, the default moves to the new selection.
        if (string.Equals(_defaultProviderName, deleted.Name, StringComparison.OrdinalIgnoreCase))
            _defaultProviderName = SelectedProvider?.Name;
        RefreshValidation();
    }

    private async Task RefreshSecretStatusAsync()
    {
        if (SelectedProvider is null)
            return;

        _apiKey = null;
        var descriptor = DescriptorFor(SelectedProvider.Type);
        // The secret store is queried only when the type requires a key or is OpenAiCompatible;
        // SecretInputDisplay builds the placeholder from the stored value, the hint and the
        // redactor.
        _apiKeyPlaceholder = descriptor.RequiresApiKey || SelectedProvider.Type == GenAiProviderType.OpenAiCompatible
            ? SecretInputDisplay.Placeholder(
                await SecretStore.GetSecretAsync(SecretKeys.GenAiApiKey(SelectedProvider.Name)),
                ApiKeyHint,
                SecretRedactor)
            : "Not required for this provider";
    }

    private async Task SaveSecretAsync(ProviderEditModel provider)
    {
        // Providers other than the selected one get no typed key, so for them only rename
        // migration applies.
        var apiKey = provider == SelectedProvider ? _apiKey : null;
        // Example: renaming "Ollama" to "LocalOllama" with no new key moves the stored key to the
        // new name and deletes the old one; because the check ignores case, renaming "ollama" to
        // "Ollama" moves nothing.
        if (!string.Equals(provider.OriginalName, provider.Name, StringComparison.OrdinalIgnoreCase))
        {
            var existingSecret = await SecretStore.GetSecretAsync(SecretKeys.GenAiApiKey(provider.OriginalName));
            if (!string.IsNullOrWhiteSpace(existingSecret) && string.IsNullOrWhiteSpace(apiKey))
            {
                await SecretStore.SetSecretAsync(SecretKeys.GenAiApiKey(provider.Name), existingSecret);
                await SecretStore.DeleteSecretAsync(SecretKeys.GenAiApiKey(provider.OriginalName));
            }
        }

        // A typed key overwrites whatever is stored under the current name.
        if (!string.IsNullOrWhiteSpace(apiKey))
            await SecretStore.SetSecretAsync(SecretKeys.GenAiApiKey(provider.Name), apiKey);
    }

    private void RefreshValidation()
    {
        // With no settings loaded or no providers, validation is cleared.
        if (_settings is null || _providers.Count == 0)
        {
            _validation = [];
            return;
        }

        // The with-expression builds a copy for validation only; _settings itself is not changed
        // here.
        var settings = _settings with
        {
            GenAi = new GenAiSettings(_defaultProviderName, _providers.Select(ToSettings).ToArray())
        };

        _validation = ProviderValidator.Validate(settings);
    }

    private GenAiProviderDescriptor DescriptorFor(GenAiProviderType type)
        => _catalogue.FirstOrDefault(provider => provider.Type == type) ?? UnavailableDescriptor(type);

    /// <summary>
    /// The fallback descriptor is non-local and requires nothing, so ApplyTypeDefaults marks such a
    /// provider as able to send code off the machine.
    /// </summary>
    private static GenAiProviderDescriptor UnavailableDescriptor(GenAiProviderType type)
    {
        return new GenAiProviderDescriptor(
            type.ToString(),
            type,
            $"{type} (not available)",
            "This provider type is not available in this build.",
            IsLocalProvider: false,
            RequiresBaseUrl: false,
            RequiresApiKey: false,
            RequiresModel: false,
            RequiresDeploymentName: false,
            DefaultBaseUrl: null,
            DefaultModel: null,
            DefaultContextWindow: null,
            SupportedFeatures: []);
    }

    private string ProviderModelLabel(ProviderEditModel provider)
    {
        // The deployment name takes precedence over the model name.
        var modelName = provider.DeploymentName ?? provider.Model;
        return string.IsNullOrWhiteSpace(modelName)
            ? "No model"
            : modelName;
    }

    private string ProviderEndpointLabel(ProviderEditModel provider)
    {
        // Without a base URL, the model label is shown instead.
        return string.IsNullOrWhiteSpace(provider.BaseUrl)
            ? ProviderModelLabel(provider)
            : provider.BaseUrl;
    }

    private string ContextLabel(ProviderEditModel provider)
    {
        // Null, zero or negative values give "ctx unknown"; 8192 gives "8,192 ctx" under a culture
        // that uses commas as group separators.
        return !provider.ContextWindow.HasValue || provider.ContextWindow <= 0
            ? "ctx unknown"
            : $"{provider.ContextWindow:N0} ctx";
    }

    private string ProviderSummary(ProviderEditModel provider)
    {
        var descriptor = DescriptorFor(provider.Type);
        var status = provider.IsEnabled ? "Enabled" : "Disabled";
        var locality = descriptor.IsLocalProvider ? "Local" : "External";

        return $"{provider.Name} - {descriptor.DisplayName} - {ProviderModelLabel(provider)} - {locality} - {status}";
    }

    private string UniqueName(string seed)
    {
        // Spaces are removed and a counter from 2 is appended until no existing name matches
        // case-insensitively: "Ollama Local" becomes "OllamaLocal", then "OllamaLocal2", then
        // "OllamaLocal3".
        var proposed = seed.Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase);
        var number = 2;
        while (_providers.Any(provider => string.Equals(provider.Name, proposed, StringComparison.OrdinalIgnoreCase)))
            proposed = $"{seed.Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)}{number++}";

        return proposed;
    }

    /// <summary>
    /// OriginalName starts equal to Name so later renames can be detected when secrets are saved.
    /// </summary>
    private static ProviderEditModel ToEditModel(GenAiProviderSettings provider)
        => new()
        {
            OriginalName = provider.Name,
            Name = provider.Name,
            Type = provider.Type,
            BaseUrl = provider.BaseUrl,
            Model = provider.Model,
            DeploymentName = provider.DeploymentName,
            ApiVersion = provider.ApiVersion,
            ContextWindow = provider.ContextWindow,
            MaxOutputTokens = provider.MaxOutputTokens,
            Temperature = provider.Temperature,
            TimeoutSeconds = provider.TimeoutSeconds,
            CodeMayLeaveMachine = provider.CodeMayLeaveMachine,
            IsEnabled = provider.IsEnabled,
            UseStreaming = provider.UseStreaming,
            PreferJsonOutput = provider.PreferJsonOutput
        };

    /// <summary>
    /// Text fields are trimmed and blanks become null; the name is trimmed but never nulled, and an
    /// empty dictionary is always passed.
    /// </summary>
    private static GenAiProviderSettings ToSettings(ProviderEditModel provider)
        => new(
            provider.Name.Trim(),
            provider.Type,
            string.IsNullOrWhiteSpace(provider.BaseUrl) ? null : provider.BaseUrl.Trim(),
            string.IsNullOrWhiteSpace(provider.Model) ? null : provider.Model.Trim(),
            string.IsNullOrWhiteSpace(provider.DeploymentName) ? null : provider.DeploymentName.Trim(),
            string.IsNullOrWhiteSpace(provider.ApiVersion) ? null : provider.ApiVersion.Trim(),
            provider.ContextWindow,
            provider.MaxOutputTokens,
            provider.Temperature,
            provider.TimeoutSeconds,
            provider.CodeMayLeaveMachine,
            provider.IsEnabled,
            provider.UseStreaming,
            new Dictionary<string, string>(),
            SupportsJsonPreference(provider.Type) ? provider.PreferJsonOutput : null);

    /// <summary>
    /// Mutable form state for one provider, bound by the page and converted with ToSettings for
    /// validation and saving.
    /// </summary>
    private sealed class ProviderEditModel
    {
        /// <summary>
        /// Name as of the last load or save; SaveSecretAsync uses it to find a key stored under the
        /// old name.
        /// </summary>
        public string OriginalName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public GenAiProviderType Type { get; set; }
        public string? BaseUrl { get; set; }
        public string? Model { get; set; }
        public string? DeploymentName { get; set; }
        public string? ApiVersion { get; set; }
        public int? ContextWindow { get; set; }
        public int? MaxOutputTokens { get; set; }
        public decimal Temperature { get; set; }
        public int TimeoutSeconds { get; set; }
        public bool CodeMayLeaveMachine { get; set; }
        public bool IsEnabled { get; set; }
        public bool UseStreaming { get; set; }
        /// <summary>null = auto, true = prefer JSON, false = prefer Markdown.</summary>
        public bool? PreferJsonOutput { get; set; }
        /// <summary>
        /// Maps "json" to true, "markdown" to false and any other value to null; reading it gives
        /// back "json", "markdown" or "auto".
        /// </summary>
        public string PreferJsonChoice { get => PreferJsonOutput switch { true => "json", false => "markdown", null => "auto" }; set => PreferJsonOutput = value switch { "json" => true, "markdown" => false, _ => null }; }
    }
}
