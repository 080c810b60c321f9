#nullable disable
/*
 * Renders the wizard's closing summary and handles its actions. On initialisation it loads
 * settings once and derives display strings and configured flags for the source, the model and the
 * output folder, and it asks the probe whether the folder is writable. The render method only
 * reads those fields, switching between a loading placeholder, the summary, an inline folder
 * editor and the warnings. Folder edits work on a separate draft that is saved back through the
 * settings service, after which the writability check runs again. Back and finish are handed to
 * the parent through the two callbacks, and finishing is blocked until both source and model are
 * configured.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radar.Application.Configuration;
using Radar.Application.Reviews;
using Radar.App.Components.Shell;
using Radar.App.Services;
using Radar.Domain.Settings;

namespace Radar.App.Components.Setup;

public class SetupFinishStep : ComponentBase
{
    /// <summary>
    /// Invoked as it is by the Back button, with no state change in this component.
    /// </summary>
    [Parameter] public EventCallback OnBack { get; set; }

    /// <summary>
    /// Awaited by FinishAsync, so the finish button stays disabled and shows its busy label until
    /// the returned task completes.
    /// </summary>
    [Parameter] public EventCallback OnFinish { get; set; }

    [Inject] private ILogger<SetupFinishStep> Logger { get; set; }

    [Inject] private IFolderPicker FolderPicker { get; set; }

    [Inject] private IOutputFolderProbe OutputFolderProbe { get; set; }

    [Inject] private ISettingsService SettingsService { get; set; }

    /// <summary>
    /// True until OnInitializedAsync has filled every summary field; while it is set, only the
    /// loading placeholder renders.
    /// </summary>
    private bool _loading = true;

    private string _sourceSummary = "Not configured";

    private string _modelSummary = "Not configured";

    /// <summary>
    /// Holds the raw stored folder, possibly null or blank, which seeds the edit draft;
    /// _outputFolder below is the display text, with "Not configured" substituted for blank values.
    /// </summary>
    private string _outputFolderValue;

    private string _outputFolder = "Not configured";

    /// <summary>
    /// Text returned by the writability probe; null means no folder warning is shown.
    /// </summary>
    private string _outputFolderProblem;

    private bool _sourceConfigured;

    private bool _modelConfigured;

    /// <summary>
    /// _finishing and _savingFolder act both as re-entrancy guards and as the disabled state of
    /// their buttons; _folderDraft is the unsaved editor text and _folderError the message shown
    /// inside the editor.
    /// </summary>
    private bool _finishing;
    private bool _editingFolder;
    private bool _savingFolder;
    private string _folderDraft;
    private string _folderError;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames across renders; every
    /// element and attribute has its own number, and a new one needs a fresh number rather than a
    /// reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel settings-panel setup-step");
        builder.AddMarkupContent(2, "<h2>You're set</h2>\r\n    ");
        builder.AddMarkupContent(3, "<p class=\"muted\">Here is what Diffsift will use. Everything can be changed later in Settings.</p>");
        if (_loading)
        {
            builder.OpenComponent<LoadingState>(4);
            builder.AddComponentParameter(5, "Label", "Loading summary…");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(6, "dl");
            builder.AddAttribute(7, "class", "config-health-grid setup-summary");

            builder.OpenElement(8, "div");
            builder.AddMarkupContent(9, "<dt>Source</dt>");
            builder.OpenElement(10, "dd");
            // A null class from MissingClass makes Blazor leave the attribute out, so only
            // unconfigured entries get the missing style.
            builder.AddAttribute(11, "class", MissingClass(_sourceConfigured));
            builder.AddContent(12, _sourceSummary);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n            ");

            builder.OpenElement(14, "div");
            builder.AddMarkupContent(15, "<dt>Model</dt>");
            builder.OpenElement(16, "dd");
            builder.AddAttribute(17, "class", MissingClass(_modelConfigured));
            builder.AddContent(18, _modelSummary);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n            ");

            builder.OpenElement(20, "div");
            builder.AddMarkupContent(21, "<dt>Output folder</dt>");
            builder.OpenElement(22, "dd");
            builder.AddContent(23, _outputFolder);
            // The Change link is hidden while the editor is open, so BeginFolderEdit cannot reseed
            // the draft in the middle of an edit.
            if (!_editingFolder)
            {
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "panel-link");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginFolderEdit));
                builder.AddContent(28, "Change");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (_editingFolder)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "setup-folder-editor");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "output-folder-row");
                builder.OpenElement(33, "input");
                builder.AddAttribute(34, "disabled", _savingFolder);
                builder.AddAttribute(35, "value", BindConverter.FormatValue(_folderDraft));
                // Binds on change rather than on input, so _folderDraft updates when the field
                // commits its value; SetUpdatesAttributeName tells the renderer that this binder
                // keeps the value attribute in sync.
                builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, value => _folderDraft = value, _folderDraft));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // Browse only appears when the picker reports it is available; otherwise the path
                // has to be typed.
                if (FolderPicker.IsAvailable)
                {
                    builder.OpenElement(37, "button");
                    builder.AddAttribute(38, "class", "btn-secondary");
                    builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseFolderAsync));
                    builder.AddAttribute(40, "disabled", _savingFolder);
                    builder.AddContent(41, "Browse");
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (_folderError != null)
                {
                    builder.OpenElement(42, "section");
                    builder.AddAttribute(43, "class", "notice warning");
                    builder.AddContent(44, _folderError);
                    builder.CloseElement();
                }

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "button-row");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn-ghost");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelFolderEdit));
                builder.AddAttribute(50, "disabled", _savingFolder);
                builder.AddContent(51, "Cancel");
                builder.CloseElement();
                builder.AddMarkupContent(52, "\r\n                    ");
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "btn-secondary");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveFolderAsync));
                builder.AddAttribute(56, "disabled", _savingFolder);
                builder.AddContent(57, _savingFolder ? "Saving…" : "Save folder");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // A missing source or model gives one combined warning; the folder problem below is a
            // separate warning and does not block finishing.
            if (!_sourceConfigured || !_modelConfigured)
            {
                builder.OpenElement(58, "section");
                builder.AddAttribute(59, "class", "notice warning");
                builder.AddContent(60, MissingMessage);
                builder.CloseElement();
            }

            if (_outputFolderProblem != null)
            {
                builder.OpenElement(61, "section");
                builder.AddAttribute(62, "class", "notice warning");
                builder.AddContent(63, _outputFolderProblem);
                builder.CloseElement();
            }

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "button-row setup-step-actions");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "class", "btn-ghost");
            builder.AddAttribute(68, "disabled", _finishing);
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBack.InvokeAsync()));
            builder.AddContent(70, "Back");
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n            ");
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "btn-primary");
            // Disabled while a finish is running or when either required part is missing; the
            // output folder is not required.
            builder.AddAttribute(74, "disabled", _finishing || !_sourceConfigured || !_modelConfigured);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinishAsync));
            builder.AddContent(76, _finishing ? "Preparing your Inbox…" : "Go to your Inbox");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static string MissingClass(bool configured) =>
        configured ? null : "setup-summary-missing";

    /// <summary>
    /// Chooses the text by which parts are missing; it only renders when at least one flag is
    /// false, so the last branch always means only the model is missing.
    /// </summary>
    private string MissingMessage =>
        !_sourceConfigured && !_modelConfigured
            ? "Connect a source and a model before finishing setup — go back to complete those steps."
            : !_sourceConfigured
                ? "Connect a source before finishing setup — go back to complete that step."
                : "Connect a model before finishing setup — go back to complete that step.";

    protected override async Task OnInitializedAsync()
    {
        // Runs once per component instance; no field is refreshed later except the folder fields
        // that SaveFolderAsync updates.
        var settings = await SettingsService.LoadAsync();

        _outputFolderProblem = await OutputFolderProbe.CheckWritableAsync();

        // The summary and the configured flag come from the same resolved kind. For Azure DevOps
        // the kind alone counts as configured, and a missing URL or project only changes the text.
        // For GitHub an enabled GitHub provider must also exist, which is the same test
        // GitHubSummary uses. Any other kind gives "Not configured" and false.
        var sourceKind = ConfigurationHealthService.ResolveSelectedSourceKind(settings);
        _sourceSummary = sourceKind switch
        {
            SourceControlProviderType.AzureDevOps =>
                $"Azure DevOps — {settings.AzureDevOps.OrganizationUrl ?? "organisation not set"} / {settings.AzureDevOps.Project ?? "project not set"}",
            SourceControlProviderType.GitHub => GitHubSummary(settings),
            _ => "Not configured"
        };
        _sourceConfigured = sourceKind switch
        {
            SourceControlProviderType.AzureDevOps => true,
            SourceControlProviderType.GitHub => settings.SourceControl?.Providers.Any(
                candidate => candidate.IsEnabled && candidate.Type == SourceControlProviderType.GitHub) == true,
            _ => false
        };

        // The model counts as configured only when an enabled provider's name matches the default
        // name, ignoring case; a matching but disabled provider leaves it unconfigured. Example:
        // Name "Main" with Model "large" shows "Main — large", and a blank model shows just
        // "Main".
        var genAiProvider = settings.GenAi.Providers.FirstOrDefault(
            candidate => candidate.IsEnabled && string.Equals(candidate.Name, settings.GenAi.DefaultProviderName, StringComparison.OrdinalIgnoreCase));
        _modelConfigured = genAiProvider is not null;
        _modelSummary = genAiProvider is null
            ? "Not configured"
            : $"{genAiProvider.Name}{(string.IsNullOrWhiteSpace(genAiProvider.Model) ? string.Empty : $" — {genAiProvider.Model}")}";

        _outputFolderValue = settings.Output.Folder;
        _outputFolder = string.IsNullOrWhiteSpace(settings.Output.Folder) ? "Not configured" : settings.Output.Folder;

        // Cleared last, so the summary renders only once every field is set.
        _loading = false;
    }

    private static string GitHubSummary(RadarSettings settings)
    {
        // Uses the first enabled GitHub provider and counts only its enabled repositories. For
        // example, three repositories with two enabled give "GitHub — owner / 2 repositories", and
        // exactly one gives the singular form.
        var provider = settings.SourceControl?.Providers.FirstOrDefault(
            candidate => candidate.IsEnabled && candidate.Type == SourceControlProviderType.GitHub);
        if (provider is null)
        {
            return "GitHub — not configured";
        }

        var repositories = provider.Repositories.Count(repository => repository.IsEnabled);
        return $"GitHub — {provider.OrganizationOrOwner ?? "owner not set"} / {repositories} {(repositories == 1 ? "repository" : "repositories")}";
    }

    private void BeginFolderEdit()
    {
        // Starts from the stored value, not from the display text, so "Not configured" never ends
        // up in the input.
        _folderDraft = _outputFolderValue;
        _folderError = null;
        _editingFolder = true;
    }

    private void CancelFolderEdit()
    {
        // Drops the draft without touching saved settings; the next edit reseeds it from the
        // stored value.
        _editingFolder = false;
        _folderError = null;
    }

    private async Task BrowseFolderAsync()
    {
        try
        {
            // The current draft is passed as the starting location; a null or blank result leaves
            // the draft unchanged.
            var picked = await FolderPicker.PickFolderAsync("Choose the review pack output folder", _folderDraft);
            if (!string.IsNullOrWhiteSpace(picked))
            {
                _folderDraft = picked;
            }
        }
        catch (Exception exception)
        {
            // A failing picker is logged and reported inside the editor, and typing a path by hand
            // stays available.
            Logger.LogWarning(exception, "Folder picker failed.");
            _folderError = "The folder picker could not be opened. Enter the path manually.";
        }
    }

    private async Task SaveFolderAsync()
    {
        // Stops a second click from starting an overlapping save before the button re-renders as
        // disabled.
        if (_savingFolder)
        {
            return;
        }

        _savingFolder = true;
        _folderError = null;
        try
        {
            // Reloads settings rather than reusing the copy from initialisation, and replaces only
            // Output.Folder through with-expressions, so the other values are kept as loaded. A
            // blank draft is stored as null, and " /data/out " is saved as "/data/out".
            var settings = await SettingsService.LoadAsync();
            var folder = string.IsNullOrWhiteSpace(_folderDraft) ? null : _folderDraft.Trim();
            var result = await SettingsService.SaveAsync(settings with { Output = settings.Output with { Folder = folder } });
            if (result.Succeeded)
            {
                _outputFolderValue = folder;
                _outputFolder = string.IsNullOrWhiteSpace(folder) ? "Not configured" : folder;
                _editingFolder = false;
                // The writability warning is refreshed only after a successful save; a failed save
                // keeps the earlier warning.
                _outputFolderProblem = await OutputFolderProbe.CheckWritableAsync();
            }
            else
            {
                // Prefers the first validation message whose field starts with "Output.", then the
                // result's general message, then a fixed fallback.
                _folderError = result.Validation.Messages.FirstOrDefault(
                        message => message.Field.StartsWith("Output.", StringComparison.OrdinalIgnoreCase))
                    ?.Message ?? result.Message ?? "The folder could not be saved.";
            }
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Saving the output folder from the setup wizard failed.");
            // The exception text is shown in the editor as it is; the finally block clears the
            // saving flag on every path, so the editor becomes usable again.
            _folderError = exception.Message;
        }
        finally
        {
            _savingFolder = false;
        }
    }

    private async Task FinishAsync()
    {
        // Same guard as in SaveFolderAsync; _finishing is reset even if the callback throws, so
        // the button becomes usable again.
        if (_finishing)
        {
            return;
        }

        _finishing = true;
        try
        {
            await OnFinish.InvokeAsync();
        }
        finally
        {
            _finishing = false;
        }
    }
}
