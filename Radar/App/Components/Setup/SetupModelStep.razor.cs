/*
 * Lets the user choose the generative AI provider for the setup wizard, either by probing local
 * providers on demand or by filling in the form, and saves the choice as the default provider,
 * with an optional API key kept in the secret store. Initialization loads the provider catalogue
 * and settings, then prefills the form from the enabled default provider or from the catalogue
 * defaults. The form lives in private fields that the render tree binds both ways. Test provider
 * and Next both save first, so a connectivity test always runs by name against persisted settings.
 * The busy flag disables every button during detection, saving and testing.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radar.Application.GenAI;
using Radar.Application.Reviews;
using Radar.Domain.GenAI;
using Radar.Domain.Onboarding;
using Radar.Domain.Secrets;
using Radar.Domain.Settings;
using Radar.Domain.Validation;
using Radar.App.Components.Shared;
using Radar.App.Components.Shell;
using Radar.Domain.Licensing;

namespace Radar.App.Components.Setup;

/// <summary>
/// Blazor re-renders after each handler that is bound through EventCallback.Factory with this
/// component as receiver, so the handlers below only change fields and never call StateHasChanged
/// themselves.
/// </summary>
public class SetupModelStep : ComponentBase
{
    /// <summary>
    /// Shown as the key placeholder when there is no usable name, and passed to
    /// SecretInputDisplay.Placeholder as the fallback text.
    /// </summary>
    private const string ApiKeyHint = "Optional — leave empty for local providers";
    private IReadOnlyList<GenAiProviderDescriptor> _catalogue = Array.Empty<GenAiProviderDescriptor>();
    /// <summary>
    /// Null until the first detection, which hides the results section entirely; an empty list
    /// instead shows the notice that nothing responded.
    /// </summary>
    private IReadOnlyList<LocalProviderProbeResult>? _probeResults;
    /// <summary>
    /// While this list is non-empty, the Model field renders as a select over these ids instead of
    /// a free-text input; UseDetectedProvider fills it and ApplyTypeDefaults empties it.
    /// </summary>
    private List<string> _detectedModels = new();
    /// <summary>
    /// Cleared whenever the provider or type changes, so an outcome is never shown against
    /// different settings.
    /// </summary>
    private ProviderConnectivityTestResult? _testResult;
    /// <summary>
    /// Null until OnInitializedAsync loads it, and SaveAsync refuses to save while it is null; it
    /// is reloaded after each successful save so the next save merges against persisted state.
    /// </summary>
    private RadarSettings? _settings;

    private bool _loading = true;
    /// <summary>
    /// Disables all buttons while true; _detecting only swaps the detect button label.
    /// </summary>
    private bool _busy;
    private bool _detecting;
    /// <summary>
    /// Gates NextAsync: it becomes true once a default provider is loaded, a detected provider is
    /// used, the type changes, a test is started, or the base URL or model is edited; editing the
    /// name or key alone does not set it.
    /// </summary>
    private bool _touched;
    private string? _statusMessage;
    /// <summary>
    /// Always set together with _statusMessage and used as the CSS class of the status section.
    /// </summary>
    private string _statusClass = "notice";

    private GenAiProviderType _type = GenAiProviderType.OpenAiCompatible;
    /// <summary>
    /// The catalogue-defaults branch of OnInitializedAsync does not overwrite this initial name,
    /// only the URL, model and token budgets.
    /// </summary>
    private string _name = "LM Studio";
    private string _baseUrl = string.Empty;
    private string _model = string.Empty;
    /// <summary>
    /// Holds a typed key only until a successful save writes it to the secret store and clears it;
    /// the stored key is never loaded back here, only reflected in _apiKeyPlaceholder.
    /// </summary>
    private string? _apiKey;
    private string? _apiKeyPlaceholder = ApiKeyHint;
    /// <summary>
    /// Meaningful only for non-local descriptors: the checkbox appears only for them, and SaveAsync
    /// persists false whenever the descriptor is local or unknown.
    /// </summary>
    private bool _codeMayLeaveMachine;
    /// <summary>
    /// Null means the field is empty; SaveAsync then falls back to the existing provider's value
    /// and then to the descriptor or global default.
    /// </summary>
    private int? _contextWindow;
    private int? _maxOutputTokens;

    [Inject] private ILogger<SetupModelStep> Logger { get; set; } = default!;
    [Inject] private ILocalProviderDetector LocalProviderDetector { get; set; } = default!;
    [Inject] private IProviderConnectivityService ConnectivityService { get; set; } = default!;
    [Inject] private IGenAiProviderCatalogue ProviderCatalogue { get; set; } = default!;
    [Inject] private ISecretRedactor SecretRedactor { get; set; } = default!;
    [Inject] private ISecretStore SecretStore { get; set; } = default!;
    [Inject] private IRadarEnvironment RadarEnvironment { get; set; } = default!;
    [Inject] private ISettingsService SettingsService { get; set; } = default!;

    [Parameter] public EventCallback OnNext { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }

    /// <summary>
    /// Recomputed on each access from the current _type, so it follows type changes immediately; it
    /// is null when the type has no catalogue entry, which also hides placeholders and the
    /// external-provider warning.
    /// </summary>
    private GenAiProviderDescriptor? Descriptor =>
        _catalogue.FirstOrDefault(descriptor => descriptor.Type == _type);

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match elements between
    /// renders; every item in a loop reuses the same numbers. While loading, only the heading,
    /// intro and spinner render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel settings-panel setup-step");
        builder.AddMarkupContent(2, "<h2>Connect your model</h2>\r\n    ");
        builder.AddMarkupContent(3, "<p class=\"muted\">Diffsift works best with a local model. Detection only probes localhost, and only when you click it.</p>");

        if (_loading)
        {
            builder.OpenComponent<LoadingState>(4);
            builder.AddComponentParameter(5, "Label", "Loading provider settings…");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "button-row");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn-secondary");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectAsync));
            builder.AddAttribute(11, "disabled", _busy);
            builder.AddContent(12, _detecting ? "Detecting…" : "Detect local providers");
            builder.CloseElement();
            builder.CloseElement();

            if (_probeResults is not null)
            {
                // Only reachable probes become cards; unreachable ones are dropped without mention
                // unless none respond.
                var reachable = _probeResults.Where(result => result.IsReachable).ToList();
                if (reachable.Count == 0)
                {
                    builder.AddMarkupContent(13, "<section class=\"notice\">\r\n                    No local provider responded on the default ports. Start LM Studio or Ollama and detect again, or enter an endpoint manually.\r\n                </section>");
                }
                else
                {
                    builder.OpenElement(14, "div");
                    builder.AddAttribute(15, "class", "option-grid setup-detect-grid");
                    foreach (var result in reachable)
                    {
                        builder.OpenElement(16, "div");
                        builder.AddAttribute(17, "class", "option-card");
                        builder.OpenElement(18, "strong");
                        builder.AddContent(19, result.DisplayName);
                        builder.CloseElement();
                        builder.AddMarkupContent(20, "\r\n                            ");
                        builder.OpenElement(21, "small");
                        builder.AddContent(22, result.BaseUrl);
                        builder.CloseElement();
                        // A provider can answer without listing models, in which case its Detail
                        // text is shown instead of a summary.
                        if (result.Models.Count == 0)
                        {
                            builder.OpenElement(23, "small");
                            builder.AddAttribute(24, "class", "muted");
                            builder.AddContent(25, result.Detail);
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(26, "small");
                            builder.AddContent(27, ModelSummary(result));
                            builder.CloseElement();
                        }

                        builder.OpenElement(28, "button");
                        builder.AddAttribute(29, "class", "btn-secondary");
                        // The foreach variable is a fresh variable on each iteration, so each
                        // button applies the card it was rendered in.
                        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseDetectedProvider(result)));
                        builder.AddContent(31, "Use this provider");
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.AddMarkupContent(32, "<h3 class=\"setup-subheading\">Provider details</h3>\r\n        ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "settings-two");

            builder.OpenElement(35, "label");
            builder.AddMarkupContent(36, "\r\n                Provider type\r\n                ");
            builder.OpenElement(37, "select");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(_type));
            // Picking a type calls ApplyTypeDefaults, which overwrites the name, URL, model and
            // token budgets, so manual edits are lost on a type change.
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (GenAiProviderType value) =>
            {
                _type = value;
                ApplyTypeDefaults();
            }, _type));
            builder.SetUpdatesAttributeName("value");
            foreach (var descriptor in _catalogue)
            {
                builder.OpenElement(40, "option");
                builder.AddAttribute(41, "value", descriptor.Type);
                builder.AddContent(42, descriptor.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(43, "\r\n            ");
            builder.OpenElement(44, "label");
            builder.AddContent(45, "Name ");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "value", BindConverter.FormatValue(_name));
            // Editing the name does not refresh the key placeholder, which is recomputed only at
            // initialization and after a key is stored.
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { _name = value!; }, _name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(49, "\r\n            ");
            builder.OpenElement(50, "label");
            builder.AddContent(51, "Base URL ");
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "placeholder", Descriptor?.DefaultBaseUrl);
            builder.AddAttribute(54, "value", BindConverter.FormatValue(_baseUrl));
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { _baseUrl = value!; _touched = true; }, _baseUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(56, "\r\n            ");
            builder.OpenElement(57, "label");
            builder.AddMarkupContent(58, "\r\n                Model\r\n");
            if (_detectedModels.Count > 0)
            {
                builder.OpenElement(59, "select");
                builder.AddAttribute(60, "value", BindConverter.FormatValue(_model));
                // Both model controls mark the form as touched, so choosing a detected model
                // counts as connecting one.
                builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { _model = value!; _touched = true; }, _model));
                builder.SetUpdatesAttributeName("value");
                foreach (var modelId in _detectedModels)
                {
                    builder.OpenElement(62, "option");
                    builder.AddAttribute(63, "value", modelId);
                    builder.AddContent(64, modelId);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(65, "input");
                builder.AddAttribute(66, "placeholder", Descriptor?.DefaultModel);
                builder.AddAttribute(67, "value", BindConverter.FormatValue(_model));
                builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { _model = value!; _touched = true; }, _model));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(69, "\r\n            ");
            builder.OpenElement(70, "label");
            builder.AddContent(71, "API key (optional) ");
            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "type", "password");
            builder.AddAttribute(74, "placeholder", _apiKeyPlaceholder);
            builder.AddAttribute(75, "autocomplete", "off");
            builder.AddAttribute(76, "value", BindConverter.FormatValue(_apiKey));
            // Bound without setting _touched: entering only a key does not unlock Next.
            builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { _apiKey = value; }, _apiKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(78, "\r\n            ");
            builder.OpenElement(79, "label");
            builder.AddContent(80, "Context window ");
            builder.OpenElement(81, "input");
            builder.AddAttribute(82, "type", "number");
            builder.AddAttribute(83, "placeholder", Descriptor?.DefaultContextWindow?.ToString());
            // Invariant culture makes the number round-trip with "." regardless of UI culture;
            // clearing the field binds null, which SaveAsync resolves through its fallback chain.
            builder.AddAttribute(84, "value", BindConverter.FormatValue(_contextWindow, CultureInfo.InvariantCulture));
            builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { _contextWindow = value; }, _contextWindow, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(86, "\r\n            ");
            builder.OpenElement(87, "label");
            builder.AddContent(88, "Max output tokens ");
            builder.OpenElement(89, "input");
            builder.AddAttribute(90, "type", "number");
            builder.AddAttribute(91, "placeholder", GenAiDefaults.MaxOutputTokens.ToString());
            builder.AddAttribute(92, "value", BindConverter.FormatValue(_maxOutputTokens, CultureInfo.InvariantCulture));
            builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { _maxOutputTokens = value; }, _maxOutputTokens, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(94, "\r\n        ");
            builder.AddMarkupContent(95, "<p class=\"muted\">Token budgets tune how much of a pull request fits in one pass. The defaults suit most models — raise them if your model supports more.</p>");

            var currentDescriptor = Descriptor;
            // The warning and consent checkbox appear only when the current type is known and not
            // local.
            if (currentDescriptor is not null && !currentDescriptor.IsLocalProvider)
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "external-warning-row");
                builder.AddMarkupContent(98, "<div><strong>Code may leave this machine</strong>\r\n                    <small>External providers receive pull request context. Diffsift requires explicit confirmation.</small></div>\r\n                ");
                builder.OpenElement(99, "input");
                builder.AddAttribute(100, "class", "form-check-input");
                builder.AddAttribute(101, "type", "checkbox");
                builder.AddAttribute(102, "checked", BindConverter.FormatValue(_codeMayLeaveMachine));
                builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { _codeMayLeaveMachine = value; }, _codeMayLeaveMachine));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_testResult is not null)
            {
                builder.OpenElement(104, "section");
                builder.AddAttribute(105, "class", _testResult.IsSuccess ? "notice success" : "notice danger");
                builder.OpenElement(106, "strong");
                builder.AddContent(107, _testResult.IsSuccess ? "Test succeeded" : "Test failed");
                builder.CloseElement();
                builder.AddMarkupContent(108, "\r\n                ");
                builder.OpenElement(109, "span");
                builder.AddContent(110, _testResult.Message);
                builder.AddContent(111, " (");
                // The test duration is formatted by ReviewDisplayFormat.LatencyLabel and appended
                // in parentheses after the message.
                builder.AddContent(112, ReviewDisplayFormat.LatencyLabel(_testResult.Duration));
                builder.AddContent(113, ")");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(_statusMessage))
            {
                builder.OpenElement(114, "section");
                builder.AddAttribute(115, "class", _statusClass);
                builder.AddContent(116, _statusMessage);
                builder.CloseElement();
            }

            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "button-row setup-step-actions");
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "class", "btn-ghost");
            // Back leaves without saving, so unsaved edits and a typed key are discarded by this
            // step.
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBack.InvokeAsync()));
            builder.AddAttribute(122, "disabled", _busy);
            builder.AddContent(123, "Back");
            builder.CloseElement();
            builder.AddMarkupContent(124, "\r\n            ");
            builder.OpenElement(125, "button");
            builder.AddAttribute(126, "class", "btn-secondary");
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestProviderAsync));
            builder.AddAttribute(128, "disabled", _busy);
            builder.AddContent(129, "Test provider");
            builder.CloseElement();
            builder.AddMarkupContent(130, "\r\n            ");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "class", "btn-primary");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextAsync));
            builder.AddAttribute(134, "disabled", _busy);
            builder.AddContent(135, "Next");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Requires the catalogue before choosing the default provider, because a saved provider whose
    /// type is missing from the catalogue is skipped.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _catalogue = await ProviderCatalogue.GetAvailableProvidersAsync();
        _settings = await SettingsService.LoadAsync();

        // A match needs all three: enabled, name equal to DefaultProviderName ignoring case (for
        // example "Local" matches "local"), and a type present in the catalogue.
        var defaultProvider = _settings.GenAi.Providers.FirstOrDefault(provider =>
            provider.IsEnabled
            && string.Equals(provider.Name, _settings.GenAi.DefaultProviderName, StringComparison.OrdinalIgnoreCase)
            && _catalogue.Any(descriptor => descriptor.Type == provider.Type));

        if (defaultProvider is not null)
        {
            _type = defaultProvider.Type;
            _name = defaultProvider.Name;
            _baseUrl = defaultProvider.BaseUrl!;
            _model = defaultProvider.Model!;
            _contextWindow = defaultProvider.ContextWindow;
            _maxOutputTokens = defaultProvider.MaxOutputTokens;
            _codeMayLeaveMachine = defaultProvider.CodeMayLeaveMachine;
            // An existing default counts as already connected, so Next can save straight away
            // without any edit.
            _touched = true;
        }
        else if (Descriptor is not null)
        {
            _baseUrl = Descriptor.DefaultBaseUrl;
            _model = Descriptor.DefaultModel;
            _contextWindow = Descriptor.DefaultContextWindow;
            _maxOutputTokens = GenAiDefaults.MaxOutputTokens;
        }

        // Run after the name is settled, since the stored key is looked up under that name.
        await RefreshSecretStatusAsync();
        _loading = false;
    }

    /// <summary>
    /// The finally block resets both flags even when the detector throws; in that case the previous
    /// probe results stay displayed.
    /// </summary>
    private async Task DetectAsync()
    {
        _detecting = true;
        _busy = true;

        try
        {
            _probeResults = await LocalProviderDetector.DetectAsync();
        }
        finally
        {
            _detecting = false;
            _busy = false;
        }
    }

    /// <summary>
    /// If the provider lists no models, the current model is kept. The ??= assignments keep token
    /// budgets the user already set and fill only empty ones. Consent is reset because detected
    /// providers are treated as local, and any old test or status is cleared.
    /// </summary>
    private void UseDetectedProvider(LocalProviderProbeResult result)
    {
        _type = result.ProviderType;
        _name = result.DisplayName;
        _baseUrl = result.BaseUrl;
        _detectedModels = result.Models.ToList();
        _model = result.Models.FirstOrDefault() ?? _model;
        _contextWindow ??= Descriptor?.DefaultContextWindow;
        _maxOutputTokens ??= GenAiDefaults.MaxOutputTokens;
        _codeMayLeaveMachine = false;
        _testResult = null;
        _statusMessage = null;
        _touched = true;
    }

    /// <summary>
    /// Consent survives only when the new type is external: switching from an external type with
    /// the box ticked to a local type stores false, while external to external keeps true.
    /// </summary>
    private void ApplyTypeDefaults()
    {
        var descriptor = Descriptor;

        if (descriptor is not null)
        {
            _baseUrl = descriptor.DefaultBaseUrl;
            _model = descriptor.DefaultModel;
            _name = descriptor.DisplayName;
            _contextWindow = descriptor.DefaultContextWindow;
            _maxOutputTokens = GenAiDefaults.MaxOutputTokens;
            _codeMayLeaveMachine = !descriptor.IsLocalProvider && _codeMayLeaveMachine;
        }

        // Detected models belonged to the probed endpoint, so they are dropped and the Model field
        // returns to free text.
        _detectedModels = new List<string>();
        _testResult = null;
        _touched = true;
    }

    /// <summary>
    /// Merges the form with any saved provider of the same name, compared ignoring case. Settings
    /// that the form does not show, such as deployment name, API version, temperature, timeout,
    /// streaming, extra parameters and JSON preference, carry over from that provider or fall back
    /// to 0.2 and 120 seconds. It returns true only when the settings are saved and any typed key
    /// is stored.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        if (_settings is null)
        {
            return false;
        }

        _busy = true;

        try
        {
            // A blank name falls back to the descriptor's display name, then to the enum name;
            // TestProviderAsync repeats this rule so it tests the provider just saved.
            var name = string.IsNullOrWhiteSpace(_name)
                ? Descriptor?.DisplayName ?? _type.ToString()
                : _name.Trim();
            var existing = _settings.GenAi.Providers.FirstOrDefault(existingProvider =>
                string.Equals(existingProvider.Name, name, StringComparison.OrdinalIgnoreCase));

            // Example for the context window: an empty field with an existing value of 8192 stores
            // 8192, and with no existing provider the descriptor default is stored.
            var provider = new GenAiProviderSettings(
                name,
                _type,
                Trimmed(_baseUrl),
                Trimmed(_model),
                existing?.DeploymentName,
                existing?.ApiVersion,
                _contextWindow ?? existing?.ContextWindow ?? Descriptor?.DefaultContextWindow,
                _maxOutputTokens ?? existing?.MaxOutputTokens ?? GenAiDefaults.MaxOutputTokens,
                existing?.Temperature ?? 0.2m,
                existing?.TimeoutSeconds ?? 120,
                Descriptor is { IsLocalProvider: false } && _codeMayLeaveMachine,
                IsEnabled: true,
                UseStreaming: existing?.UseStreaming ?? false,
                ExtraParameters: existing?.ExtraParameters ?? new Dictionary<string, string>(),
                PreferJsonOutput: existing?.PreferJsonOutput);

            // The saved provider becomes the default. Any provider with the same name is replaced,
            // and the new one is appended last. Outside development, every Mock provider is also
            // removed from the list.
            var saved = _settings with
            {
                GenAi = new GenAiSettings(
                    provider.Name,
                    _settings.GenAi.Providers
                        .Where(candidate =>
                            !string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase)
                            && (RadarEnvironment.IsDevelopment || candidate.Type != GenAiProviderType.Mock))
                        .Append(provider)
                        .ToList()),
            };

            var result = await SettingsService.SaveAsync(saved);
            // On a validation failure, the first error-severity message is shown if there is one,
            // otherwise the result's own message; no key is stored in that case.
            if (!result.Succeeded)
            {
                _statusClass = "notice warning";
                _statusMessage = FirstError(result.Validation.Messages) ?? result.Message;
                return false;
            }

            // A key is stored only after the settings save succeeds, and a whitespace-only entry
            // is ignored. It is stored under the provider name, so a renamed provider gets its key
            // under the new name.
            if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                await SecretStore.SetSecretAsync(SecretKeys.GenAiApiKey(provider.Name), _apiKey);
                _apiKey = null;
                await RefreshSecretStatusAsync();
            }

            // The reload ensures the next merge sees exactly what the settings service persisted.
            _settings = await SettingsService.LoadAsync();
            _statusMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Setup model step save failed.");
            _statusClass = "notice danger";
            _statusMessage = "Diffsift could not save the provider configuration. Check folder permissions and try again.";
            return false;
        }
        finally
        {
            // The reset happens before TestProviderAsync runs its test, which is why that method
            // sets the flag again.
            _busy = false;
        }
    }

    /// <summary>
    /// The touched check runs before saving, so an untouched form never writes settings.
    /// </summary>
    private async Task NextAsync()
    {
        if (!_touched)
        {
            _statusClass = "notice warning";
            _statusMessage = "Connect a model to continue — detect a local provider or enter the details above.";
            return;
        }

        var saved = await SaveAsync();
        if (saved)
        {
            await OnNext.InvokeAsync();
        }
    }

    private async Task TestProviderAsync()
    {
        // Marks the form touched before saving, so testing the prefilled defaults also satisfies
        // the Next gate.
        _touched = true;
        var name = string.IsNullOrWhiteSpace(_name)
            ? Descriptor?.DisplayName ?? _type.ToString()
            : _name.Trim();

        var saved = await SaveAsync();
        if (!saved)
        {
            // A failed save leaves any earlier test result on screen alongside the new status
            // message.
            return;
        }

        // Set again because the finally block in SaveAsync has already cleared it.
        _busy = true;

        try
        {
            // The test is looked up by provider name, so it exercises the persisted settings
            // rather than the live form fields.
            _testResult = await ConnectivityService.TestProviderAsync(name);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// With a non-blank name, the placeholder comes from SecretInputDisplay.Placeholder, which
    /// receives the stored key (if any), the hint and the redactor; with a blank name, it is just
    /// the hint.
    /// </summary>
    private async Task RefreshSecretStatusAsync()
    {
        var name = string.IsNullOrWhiteSpace(_name) ? null : _name.Trim();
        _apiKeyPlaceholder = name is null
            ? ApiKeyHint
            : SecretInputDisplay.Placeholder(
                await SecretStore.GetSecretAsync(SecretKeys.GenAiApiKey(name)),
                ApiKeyHint,
                SecretRedactor);
    }

    /// <summary>
    /// Examples: one model "a" gives "1 model: a"; three give "3 models: a, b, c"; five give "5
    /// models: a, b, c, …". The caller only passes results that have at least one model.
    /// </summary>
    private static string ModelSummary(LocalProviderProbeResult result)
    {
        var preview = string.Join(", ", result.Models.Take(3));
        return result.Models.Count <= 3
            ? $"{(result.Models.Count == 1 ? "1 model" : $"{result.Models.Count} models")}: {preview}"
            : $"{result.Models.Count} models: {preview}, …";
    }

    /// <summary>
    /// Whitespace-only or empty input is stored as null rather than as an empty string.
    /// </summary>
    private static string? Trimmed(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The severity is compared as an exact, case-sensitive string; with no error present it
    /// returns null, and SaveAsync then shows the result's own message.
    /// </summary>
    private static string? FirstError(IReadOnlyList<ValidationMessage> messages) =>
        messages.FirstOrDefault(message => message.Severity == "Error")?.Message;
}
