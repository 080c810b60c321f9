/*
 * Edits the monitoring part of the saved settings: it loads them once into flat fields, renders
 * toggle rows and a poll-interval select that are bound two-way to those fields, and on save
 * rebuilds a MonitoringSettings record and persists it through the settings service. The fields
 * are both what the markup shows and what the change binders write, so every edit is just a field
 * assignment followed by a re-render. OnInitializedAsync must complete before the form appears,
 * which the loading flag enforces. A successful save raises OnSaved to the parent; a failed one
 * shows the service's message inline.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radar.App.Components.Shell;
using Radar.Domain.Settings;

namespace Radar.App.Components.Monitoring;

public class AutoReviewRulesForm : ComponentBase {
    [Parameter] public bool ShowCancel { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }

    [Inject] private ISettingsService SettingsService { get; set; } = default!;

    /// <summary>
    /// Values are strings because the select's value is a string; the int binder parses the chosen
    /// value back into the interval field. A stored interval outside these four, such as 10,
    /// formats as "10" and matches no option.
    /// </summary>
    private static readonly (string Value, string Label)[] PollIntervalOptions = {
        ("1", "Every minute"),
        ("5", "Every 5 minutes"),
        ("15", "Every 15 minutes"),
        ("30", "Every 30 minutes")
    };

    /// <summary>
    /// Starts true, so the first render, which happens before the awaited load returns, shows only
    /// the placeholder and never the default field values below.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    private string? _saveMessage;

    private RadarSettings? _settings;
    private bool _monitoringEnabled;
    private bool _enabled;
    /// <summary>
    /// These defaults are always overwritten in OnInitializedAsync before the form is first shown.
    /// </summary>
    private int _pollIntervalMinutes = 5;
    private bool _skipDrafts = true;
    private bool _skipExtraLarge;
    private bool _reReviewOnPush = true;
    private bool _notifyOnReviewReady = true;
    private bool _notifyHighRiskOnly;

    /// <summary>
    /// Holds the per-repository rules only so they survive a save unchanged. This form shows no
    /// control for them.
    /// </summary>
    private Dictionary<string, bool> _repositoryRules = new(StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // Returning early means none of the sequence numbers below are emitted while loading.
        if (_loading) {
            builder.OpenComponent<LoadingState>(0);
            builder.AddComponentParameter(1, "Label", "Loading rules…");
            builder.AddComponentParameter(2, "MinHeight", "8rem");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rules-form");

        // Each toggle row gets one outer sequence number and opens its own region, so the fixed
        // inner numbers 0 to 8 in AddToggleRow never clash between rows.
        AddToggleRow(builder, 5, "Monitor pull requests",
            "Diffsift polls your sources and adds new PRs and updates to the inbox. Turning this off stops monitoring entirely.",
            _monitoringEnabled, value => _monitoringEnabled = value);
        AddToggleRow(builder, 6, "Automatically review new pull requests",
            "Diffsift generates a review pack as soon as a new PR is detected.",
            _enabled, value => _enabled = value);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "setting-row rules-interval-row");
        builder.AddMarkupContent(9, "<div><strong>Poll interval</strong> <small>How often to check the sources for changes.</small></div>");
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_pollIntervalMinutes));
        // The binder converts the posted string to int and assigns it. SetUpdatesAttributeName
        // then tells the renderer that "value" changes in the browser, so diffing keeps the select
        // in step with the field.
        builder.AddAttribute(12, "onchange",
            EventCallback.Factory.CreateBinder(this, (int value) => _pollIntervalMinutes = value, _pollIntervalMinutes));
        builder.SetUpdatesAttributeName("value");
        foreach (var (value, label) in PollIntervalOptions) {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", value);
            builder.AddContent(15, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(16, "<h3 class=\"rules-group-heading\">Conditions</h3>");
        AddToggleRow(builder, 17, "Skip draft PRs", null,
            _skipDrafts, value => _skipDrafts = value);
        AddToggleRow(builder, 18, "Skip PRs larger than XL", null,
            _skipExtraLarge, value => _skipExtraLarge = value);
        AddToggleRow(builder, 19, "Re-review when new commits are pushed", null,
            _reReviewOnPush, value => _reReviewOnPush = value);

        builder.AddMarkupContent(20, "<h3 class=\"rules-group-heading\">Notifications</h3>");
        AddToggleRow(builder, 21, "Show Windows notification when a review is ready", null,
            _notifyOnReviewReady, value => _notifyOnReviewReady = value);
        AddToggleRow(builder, 22, "Only notify for high risk and above", null,
            _notifyHighRiskOnly, value => _notifyHighRiskOnly = value);

        // Set only by a failed save. A successful save leaves it null and raises OnSaved instead.
        if (_saveMessage is not null) {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "notice warning rules-notice");
            builder.AddContent(25, _saveMessage);
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "button-row rules-footer");
        if (ShowCancel) {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "btn-secondary");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            // Disabling both buttons while a save is awaited stops a second click from starting an
            // overlapping save or cancel.
            builder.AddAttribute(31, "disabled", _saving);
            builder.AddContent(32, "Cancel");
            builder.CloseElement();
        }
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "btn-primary");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(36, "disabled", _saving);
        builder.AddContent(37, "Save rules");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The header markup is assembled as raw HTML and is omitted when the description is null,
    /// leaving only the bold title. The checkbox's change binder passes the new bool to the setter.
    /// The span after it draws the switch and gets the "on" class only when the value is true.
    /// </summary>
    private void AddToggleRow(RenderTreeBuilder builder, int sequence, string title, string? description, bool value, Action<bool> setter) {
        var markup = "<div><strong>" + title + "</strong>"
            + (description is null ? string.Empty : " <small>" + description + "</small>")
            + "</div>";

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "setting-row setting-row-button");
        builder.AddMarkupContent(2, markup);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "toggle " + (value ? "on" : string.Empty));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync() {
        _settings = await SettingsService.LoadAsync();
        // A settings file with no monitoring section falls back to the defaults, so every field
        // has a value.
        MonitoringSettings current = _settings.Monitoring ?? MonitoringSettings.Default;
        _monitoringEnabled = current.MonitoringEnabled;
        _enabled = current.Enabled;
        _pollIntervalMinutes = current.PollIntervalMinutes;
        _skipDrafts = current.SkipDraftPullRequests;
        _skipExtraLarge = current.SkipExtraLargePullRequests;
        _reReviewOnPush = current.ReReviewOnPush;
        _notifyOnReviewReady = current.NotifyOnReviewReady;
        _notifyHighRiskOnly = current.NotifyHighRiskOnly;
        // ToDictionary throws on duplicate keys. Because of the case-insensitive comparer, two
        // rules named "Org/Repo" and "org/repo" count as duplicates.
        _repositoryRules = current.RepositoryRules.ToDictionary(
            rule => rule.RepositoryName,
            rule => rule.AutoReviewEnabled,
            StringComparer.OrdinalIgnoreCase);
        _loading = false;
    }

    private async Task SaveAsync() {
        // With no loaded settings there is nothing to copy the rest of the record from, so a click
        // before loading finishes does nothing.
        if (_settings is null) {
            return;
        }

        _saving = true;
        // Clearing the message hides a previous failure while this attempt runs.
        _saveMessage = null;

        try {
            // Sorting keeps the saved order stable regardless of dictionary order. For example,
            // "beta" and "Alpha" are saved as Alpha, then beta.
            var repositoryRules = _repositoryRules
                .Select(pair => new MonitoringRepositoryRule(pair.Key, pair.Value))
                .OrderBy(rule => rule.RepositoryName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The with-expression copies every other part of the settings and replaces only the
            // monitoring section.
            var updated = _settings with {
                Monitoring = new MonitoringSettings(
                    Enabled: _enabled,
                    PollIntervalMinutes: _pollIntervalMinutes,
                    RepositoryRules: repositoryRules,
                    SkipDraftPullRequests: _skipDrafts,
                    SkipExtraLargePullRequests: _skipExtraLarge,
                    ReReviewOnPush: _reReviewOnPush,
                    NotifyOnReviewReady: _notifyOnReviewReady,
                    NotifyHighRiskOnly: _notifyHighRiskOnly,
                    MonitoringEnabled: _monitoringEnabled)
            };

            var result = await SettingsService.SaveAsync(updated);

            if (result.Succeeded) {
                // Keeping the saved record means a later save builds on what was actually stored.
                _settings = updated;
                await OnSaved.InvokeAsync();
            } else {
                _saveMessage = result.Message;
            }
        } finally {
            // Runs even if the service throws, so the buttons are enabled again.
            _saving = false;
        }
    }

    /// <summary>
    /// Only raises the callback. The edited fields are not reset here.
    /// </summary>
    private Task CancelAsync() => OnCancelled.InvokeAsync();
}
