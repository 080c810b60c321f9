/*
 * Renders an interactive server page listing author opinion history, built by hand with a
 * RenderTreeBuilder instead of markup. Every filter, search or sort change stores the new value in
 * a field and calls LoadAsync. LoadAsync runs two queries: an unfiltered one (newest first, up to
 * 250) that feeds the summary cards and repository dropdown, and a filtered one that fills the
 * table. Row actions either navigate to preview or regeneration routes, or call the file action
 * service and show its result in a banner. Each load also fetches the history store's corruption
 * notice, which the user can dismiss.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radar.App.Components.History;
using Radar.App.Components.Shared;
using Radar.App.Components.Shell;
using Radar.App.Services;
using Radar.Application.AuthorOpinion;
using Radar.Domain.AuthorOpinion;
using Radar.Domain.Diagnostics;
using Radar.Domain.Reviews;

namespace Radar.App.Components.Pages;

[Route("/author-opinions")]
[AuthorOpinionHistory.InteractiveServerRenderMode]
public class AuthorOpinionHistory : ComponentBase
{
    /// <summary>
    /// Starts true so the table shows its loading label until the first LoadAsync finishes and
    /// clears it.
    /// </summary>
    private bool _loading = true;
    private string? _searchText;
    private string? _repositoryName;
    private int? _pullRequestId;
    /// <summary>
    /// Readiness and focus hold enum member names as strings; LoadAsync parses them, and the empty
    /// "Any" option fails to parse, so no filter is sent.
    /// </summary>
    private string? _readiness;
    private string? _focus;
    /// <summary>
    /// Starts at the enum's zero value, so the first filtered query uses that member, while the
    /// unfiltered query always sorts by NewestFirst.
    /// </summary>
    private AuthorOpinionHistorySort _sort;
    /// <summary>
    /// Null hides the banner. Only RegenerateAsync and ShowActionResult assign it, so a message
    /// stays until another action replaces it.
    /// </summary>
    private string? _message;
    private BannerVariant _messageVariant = BannerVariant.Success;
    private StoreCorruptionNotice? _corruptionNotice;
    /// <summary>
    /// Unfiltered snapshot behind the summary cards and repository list; _items holds the filtered
    /// rows the table shows.
    /// </summary>
    private IReadOnlyList<AuthorOpinionHistoryListItem> _allItems = [];
    private IReadOnlyList<AuthorOpinionHistoryListItem> _items = [];
    private IReadOnlyList<string> _repositories = [];

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IFeatureFlags Features { get; set; } = default!;
    [Inject] private IHostRuntimeInfo HostRuntime { get; set; } = default!;
    [Inject] private IStoreCorruptionNotifier CorruptionNotifier { get; set; } = default!;
    [Inject] private IAuthorOpinionRerunService RerunService { get; set; } = default!;
    [Inject] private IAuthorOpinionFileActionService FileActions { get; set; } = default!;
    [Inject] private IAuthorOpinionHistoryQueryService HistoryQuery { get; set; } = default!;

    /// <summary>
    /// Recomputed on every render from the unfiltered snapshot, so the counts ignore the current
    /// filters and cover at most the 250 newest opinions.
    /// </summary>
    private IReadOnlyList<HistoryCard> SummaryCards =>
        [
            new("Total opinions", _allItems.Count.ToString()),
            new("Completed", _allItems.Count(item => item.Status == AuthorOpinionRunStatus.Completed).ToString()),
            new("Needs work before review", NeedsWorkCount.ToString(), NeedsWorkDetail),
            new("Failed or cancelled", _allItems.Count(item => item.Status is AuthorOpinionRunStatus.Failed or AuthorOpinionRunStatus.Cancelled).ToString())
        ];

    /// <summary>
    /// Counts only the four advanced filters, not search or sort; empty or whitespace strings count
    /// as unset. For example, a repository plus a PR ID gives 2.
    /// </summary>
    private int ActiveAdvancedFilterCount =>
        (string.IsNullOrWhiteSpace(_repositoryName) ? 0 : 1) +
        (_pullRequestId is null ? 0 : 1) +
        (string.IsNullOrWhiteSpace(_readiness) ? 0 : 1) +
        (string.IsNullOrWhiteSpace(_focus) ? 0 : 1);

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can match frames between renders;
    /// the conditional notice and banner blocks use their own ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Author Opinion History — Diffsift")));
        builder.CloseComponent();

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "page-header");
        builder.AddMarkupContent(4, "<div><h1>Author Opinion History</h1>\n        <p>Author-facing PR opinion packs generated on this machine.</p></div>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "button-row");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn-secondary");
        // Refresh reruns both queries with the current filters, and picks up any new corruption
        // notice.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(10, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<HistorySummaryCards>(11);
        builder.AddComponentParameter(12, "Cards", SummaryCards);
        builder.CloseComponent();

        builder.OpenComponent<HistoryFilterBar>(13);
        builder.AddComponentParameter(14, "ActiveCount", ActiveAdvancedFilterCount);
        // Search and filter markup go in as render fragments, so the filter bar decides where they
        // appear.
        builder.AddAttribute(15, "Search", (RenderFragment)RenderSearch);
        builder.AddAttribute(16, "Filters", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        // Shown only when LoadAsync found an active notice and it hasn't been dismissed locally.
        if (_corruptionNotice is not null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "notice warning");
            builder.AddAttribute(19, "role", "alert");
            builder.AddMarkupContent(20, "<strong>HIST-1703</strong>");
            builder.OpenElement(21, "span");
            builder.AddMarkupContent(22, "\n            A damaged history file was found and set aside at\n            ");
            builder.OpenElement(23, "code");
            // Shows the preserved path when the notifier supplied one, otherwise the original file
            // path.
            builder.AddContent(24, _corruptionNotice.PreservedFilePath ?? _corruptionNotice.FilePath);
            builder.CloseElement();
            builder.AddMarkupContent(25, ".\n            Diffsift started a fresh author opinion history; new opinions record normally.\n        ");
            builder.CloseElement();
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn-secondary");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissCorruptionNotice));
            builder.AddContent(29, "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_message is not null)
        {
            builder.OpenComponent<InlineBanner>(30);
            builder.AddComponentParameter(31, "Variant", _messageVariant);
            builder.AddComponentParameter(32, "Message", _message);
            builder.CloseComponent();
        }

        // The table receives only the filtered items; its empty message appears when the filtered
        // query returns nothing.
        builder.OpenComponent<HistoryTable<AuthorOpinionHistoryListItem>>(33);
        builder.AddComponentParameter(34, "Items", _items);
        builder.AddComponentParameter(35, "Loading", _loading);
        builder.AddComponentParameter(36, "LoadingLabel", "Loading author opinion history…");
        builder.AddComponentParameter(37, "EmptyMessage", "No author opinion history matched the current filters.");
        builder.AddAttribute(38, "Head", (RenderFragment)RenderHead);
        // Wraps RenderRow as a per-item fragment, so each row's callbacks capture their own item.
        builder.AddAttribute(39, "Row", (RenderFragment<AuthorOpinionHistoryListItem>)(item => row => RenderRow(row, item)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Search binds on change (commit or blur), not per keystroke, and each change triggers two
    /// queries.
    /// </summary>
    private void RenderSearch(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddMarkupContent(1, "<span>Search</span>");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "placeholder", "PR title, id, repository, provider");
        builder.AddAttribute(4, "value", BindConverter.FormatValue(_searchText));
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, OnSearchChanged, _searchText));
        // Marks value as the attribute the browser event updates, which keeps two-way binding
        // consistent with what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddMarkupContent(1, "<span>Repository</span>");
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(_repositoryName));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, OnRepositoryChanged, _repositoryName));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(5, "option");
        // The empty-valued option is the "no repository" choice, which ActiveAdvancedFilterCount
        // treats as unset.
        builder.AddAttribute(6, "value", string.Empty);
        builder.AddContent(7, "All repositories");
        builder.CloseElement();
        // Options come from the unfiltered snapshot, so the list doesn't shrink when other filters
        // narrow the table.
        foreach (var repository in _repositories)
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", repository);
            builder.AddContent(10, repository);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "label");
        builder.AddMarkupContent(12, "<span>PR ID</span>");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "type", "number");
        // Uses the invariant culture for the number input; clearing the box binds null and removes
        // the PR filter.
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_pullRequestId, CultureInfo.InvariantCulture));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, OnPullRequestChanged, _pullRequestId, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "label");
        builder.AddMarkupContent(18, "<span>Readiness</span>");
        builder.OpenElement(19, "select");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_readiness));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, OnReadinessChanged, _readiness));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", string.Empty);
        builder.AddContent(24, "Any readiness");
        builder.CloseElement();
        foreach (var readiness in Enum.GetValues<AuthorOpinionReadiness>())
        {
            builder.OpenElement(25, "option");
            // The option value is the enum member name, so Enum.TryParse in LoadAsync turns it
            // back into the same member; the label is spaced by Display.
            builder.AddAttribute(26, "value", readiness.ToString());
            builder.AddContent(27, Display(readiness));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "label");
        builder.AddMarkupContent(29, "<span>Focus</span>");
        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "value", BindConverter.FormatValue(_focus));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, OnFocusChanged, _focus));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value", string.Empty);
        builder.AddContent(35, "Any focus");
        builder.CloseElement();
        foreach (var focus in Enum.GetValues<AuthorOpinionFocus>())
        {
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", focus.ToString());
            builder.AddContent(38, Display(focus));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "label");
        builder.AddMarkupContent(40, "<span>Sort</span>");
        builder.OpenElement(41, "select");
        builder.AddAttribute(42, "value", BindConverter.FormatValue(_sort));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, OnSortChanged, _sort));
        builder.SetUpdatesAttributeName("value");
        // Sort has no empty option and labels options with raw enum names, so a sort is always
        // applied.
        foreach (var sort in Enum.GetValues<AuthorOpinionHistorySort>())
        {
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", sort.ToString());
            builder.AddContent(46, sort.ToString());
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Column order here must match the seven cells RenderRow emits.
    /// </summary>
    private static void RenderHead(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<th>Pull request</th>");
        builder.AddMarkupContent(1, "<th>Provider</th>");
        builder.AddMarkupContent(2, "<th>Focus / depth</th>");
        builder.AddMarkupContent(3, "<th>Readiness</th>");
        builder.AddMarkupContent(4, "<th>Recommendations</th>");
        builder.AddMarkupContent(5, "<th>Output</th>");
        builder.AddMarkupContent(6, "<th>Actions</th>");
    }

    private void RenderRow(RenderTreeBuilder builder, AuthorOpinionHistoryListItem item)
    {
        builder.OpenElement(0, "td");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "pr-title-line");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "pr-id");
        builder.AddContent(5, item.PullRequestId);
        builder.CloseElement();
        builder.OpenElement(6, "strong");
        builder.AddContent(7, item.PullRequestTitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pr-meta-line");
        builder.AddContent(10, item.RepositoryName);
        builder.AddContent(11, " ");
        builder.AddMarkupContent(12, "<span>/</span> ");
        // Shows the start time as relative text from the shared formatter.
        builder.AddContent(13, AgeText(item.StartedAt));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.AddContent(15, item.ProviderName);
        builder.AddContent(16, " ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "muted-inline");
        builder.AddContent(19, item.Model);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "td");
        builder.OpenElement(21, "div");
        builder.AddContent(22, Display(item.Focus));
        builder.CloseElement();
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "pr-meta-line");
        builder.AddContent(25, item.Depth);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(26, "td");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", ReadinessClass(item.Readiness));
        builder.AddContent(29, Display(item.Readiness));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "td");
        builder.AddContent(31, RecommendationText(item));
        builder.CloseElement();

        builder.OpenElement(32, "td");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", AvailabilityClass(item.FileAvailability));
        builder.AddContent(35, item.FileAvailability);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "td");
        builder.OpenComponent<HistoryActionSet>(37);
        // The file and folder actions appear only in the desktop shell, and only for items whose
        // availability isn't NotGenerated.
        builder.AddComponentParameter(38, "ShowOverflow",
            HostRuntime.IsDesktopShell && item.FileAvailability != ReviewFileAvailability.NotGenerated);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenElement(0, "button");
            actions.AddAttribute(1, "class", "table-action-button");
            // Each lambda captures this row's item, so the action targets that opinion's id.
            actions.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Preview(item)));
            actions.AddContent(3, "Preview");
            actions.CloseElement();
            actions.OpenElement(4, "button");
            actions.AddAttribute(5, "class", "table-action-button");
            actions.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RegenerateAsync(item)));
            actions.AddContent(7, "Regenerate");
            actions.CloseElement();
        }));
        builder.AddAttribute(40, "Overflow", (RenderFragment)(overflow =>
        {
            overflow.OpenElement(0, "button");
            overflow.AddAttribute(1, "class", "table-action-button");
            overflow.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFileAsync(item)));
            // Open file is disabled unless the file is Available, but Open folder stays enabled
            // whenever the overflow is shown.
            overflow.AddAttribute(3, "disabled", item.FileAvailability != ReviewFileAvailability.Available);
            overflow.AddContent(4, "Open file");
            overflow.CloseElement();
            overflow.OpenElement(5, "button");
            overflow.AddAttribute(6, "class", "table-action-button");
            overflow.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFolderAsync(item)));
            overflow.AddContent(8, "Open folder");
            overflow.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// With the feature off, the page redirects to the root, replacing the history entry so Back
    /// doesn't return here, and skips loading.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Features.AuthorOpinions)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Both queries run in sequence on every call. The first one ignores all user filters so the
    /// counts and repository list stay stable while the table changes.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _allItems = await HistoryQuery.QueryAsync(new AuthorOpinionHistoryFilter(
            SearchText: null,
            ProviderName: null,
            RepositoryName: null,
            PullRequestId: null,
            Model: null,
            Focus: null,
            Readiness: null,
            Status: null,
            FileAvailable: null,
            Limit: AuthorOpinionLookup.MaxHistoryEntries,
            Sort: AuthorOpinionHistorySort.NewestFirst), CancellationToken.None);
        // Repository names are deduplicated and sorted case-insensitively; for "Api", "api", "Web"
        // the list is "Api", "Web", because Distinct keeps the first one it meets.
        _repositories = _allItems
            .Select(item => item.RepositoryName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        _items = await HistoryQuery.QueryAsync(new AuthorOpinionHistoryFilter(
            SearchText: _searchText,
            ProviderName: null,
            RepositoryName: _repositoryName,
            PullRequestId: _pullRequestId,
            Model: null,
            Focus: Enum.TryParse<AuthorOpinionFocus>(_focus, out var focus) ? focus : null,
            Readiness: Enum.TryParse<AuthorOpinionReadiness>(_readiness, out var readiness) ? readiness : null,
            Status: null,
            FileAvailable: null,
            Limit: AuthorOpinionLookup.MaxHistoryEntries,
            Sort: _sort), CancellationToken.None);
        // Uses the same "author-opinion-history" key as DismissCorruptionNotice and keeps only the
        // first active notice.
        _corruptionNotice = CorruptionNotifier.GetActiveNotices("author-opinion-history").FirstOrDefault();
        // Cleared only after both queries and the notice lookup have completed.
        _loading = false;
    }

    /// <summary>
    /// Each change handler stores the new value, then reloads; the component rerenders once the
    /// returned task completes.
    /// </summary>
    private async Task OnSearchChanged(string? value)
    {
        _searchText = value;
        await LoadAsync();
    }

    private async Task OnRepositoryChanged(string? value)
    {
        _repositoryName = value;
        await LoadAsync();
    }

    private async Task OnPullRequestChanged(int? value)
    {
        _pullRequestId = value;
        await LoadAsync();
    }

    private async Task OnReadinessChanged(string? value)
    {
        _readiness = value;
        await LoadAsync();
    }

    private async Task OnFocusChanged(string? value)
    {
        _focus = value;
        await LoadAsync();
    }

    private async Task OnSortChanged(AuthorOpinionHistorySort value)
    {
        _sort = value;
        await LoadAsync();
    }

    /// <summary>
    /// Dismisses in the notifier as well as locally, so the next load doesn't bring the notice
    /// back.
    /// </summary>
    private void DismissCorruptionNotice()
    {
        CorruptionNotifier.Dismiss("author-opinion-history");
        _corruptionNotice = null;
    }

    /// <summary>
    /// Escapes the opinion id so it stays a single path segment.
    /// </summary>
    private void Preview(AuthorOpinionHistoryListItem item) =>
        Navigation.NavigateTo($"/author-opinions/{Uri.EscapeDataString(item.OpinionId)}");

    private async Task OpenFileAsync(AuthorOpinionHistoryListItem item) =>
        ShowActionResult(await FileActions.OpenFileAsync(item.OpinionId, CancellationToken.None));

    private async Task OpenFolderAsync(AuthorOpinionHistoryListItem item) =>
        ShowActionResult(await FileActions.OpenFolderAsync(item.OpinionId, CancellationToken.None));

    /// <summary>
    /// Asks the rerun service to rebuild the original request, then opens the pull request's author
    /// opinion page with provider, depth and focus in the query string, so the run can be repeated.
    /// </summary>
    private async Task RegenerateAsync(AuthorOpinionHistoryListItem item)
    {
        var rerun = await RerunService.CreateRerunRequestAsync(item.OpinionId, CancellationToken.None);
        // A null request means regeneration can't be prepared; the user stays here and sees a
        // danger banner.
        if (rerun is null)
        {
            _messageVariant = BannerVariant.Danger;
            _message = "Diffsift could not prepare regeneration from that author opinion.";
            return;
        }

        // Each value is escaped; for example, a provider named "Local AI" becomes "Local%20AI".
        var provider = Uri.EscapeDataString(rerun.ProviderName);
        var depth = Uri.EscapeDataString(rerun.Depth.ToString());
        var focus = Uri.EscapeDataString(rerun.Focus.ToString());
        // The external flag is appended only when the rerun needs external-provider confirmation,
        // and is otherwise absent rather than false.
        var external = rerun.RequireExternalProviderConfirmation ? "&external=true" : string.Empty;
        Navigation.NavigateTo(
            $"/pull-requests/{rerun.PullRequest.PullRequestId}/author-opinion?provider={provider}&depth={depth}&focus={focus}{external}");
    }

    /// <summary>
    /// Maps the action's Succeeded flag onto the banner style and shows the service's message as
    /// is.
    /// </summary>
    private void ShowActionResult(AuthorOpinionFileActionResult result)
    {
        _messageVariant = result.Succeeded ? BannerVariant.Success : BannerVariant.Danger;
        _message = result.Message;
    }

    /// <summary>
    /// For counts of 1 blocking, 2 strong and 0 polish this gives "1 blocking / 2 strong / 0
    /// polish".
    /// </summary>
    private static string RecommendationText(AuthorOpinionHistoryListItem item)
    {
        var counts = item.RecommendationCounts;
        return $"{counts.BlockingConcern} blocking / {counts.StrongRecommendation} strong / {counts.OptionalPolish} polish";
    }

    /// <summary>
    /// Readiness values not listed fall back to the warning style.
    /// </summary>
    private static string ReadinessClass(AuthorOpinionReadiness readiness) => readiness switch
    {
        AuthorOpinionReadiness.LooksReadyForHumanReview => "status-ok",
        AuthorOpinionReadiness.WorthRevisingBeforeReview => "status-warning",
        AuthorOpinionReadiness.NeedsAttentionBeforeReview => "status-bad",
        _ => "status-warning"
    };

    /// <summary>
    /// Missing and PathNotRecorded are bad; anything else that isn't Available, NotGenerated
    /// included, gets the warning style.
    /// </summary>
    private static string AvailabilityClass(ReviewFileAvailability availability) => availability switch
    {
        ReviewFileAvailability.Available => "status-ok",
        ReviewFileAvailability.Missing or ReviewFileAvailability.PathNotRecorded => "status-bad",
        _ => "status-warning"
    };

    /// <summary>
    /// Counts both needs-work and worth-considering readiness, so the card total is the sum of the
    /// two figures in NeedsWorkDetail.
    /// </summary>
    private int NeedsWorkCount => _allItems.Count(item =>
        item.Readiness is AuthorOpinionReadiness.NeedsAttentionBeforeReview
            or AuthorOpinionReadiness.WorthRevisingBeforeReview);

    /// <summary>
    /// Builds the card's detail line from whichever counts are non-zero; 2 and 0 gives "2 needs
    /// attention", and both zero gives null, so no detail is shown.
    /// </summary>
    private string? NeedsWorkDetail
    {
        get
        {
            var needsAttention = _allItems.Count(item =>
                item.Readiness == AuthorOpinionReadiness.NeedsAttentionBeforeReview);
            var worthRevising = _allItems.Count(item =>
                item.Readiness == AuthorOpinionReadiness.WorthRevisingBeforeReview);
            List<string> parts = [];
            if (needsAttention > 0) parts.Add($"{needsAttention} needs attention");
            if (worthRevising > 0) parts.Add($"{worthRevising} worth revising");
            return parts.Count > 0 ? string.Join(" / ", parts) : null;
        }
    }

    private static string AgeText(DateTimeOffset started) => RelativeTime.Format(started);

    /// <summary>
    /// Adds a space before each uppercase letter that follows a non-uppercase one, so
    /// "ReadyForAuthorReview" becomes "Ready For Author Review"; consecutive capitals stay
    /// together.
    /// </summary>
    private static string Display(Enum value)
    {
        var text = value.ToString();
        var builder = new System.Text.StringBuilder();
        for (var index = 0; index < text.Length; index++)
        {
            if (index > 0 && char.IsUpper(text[index]) && !char.IsUpper(text[index - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(text[index]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The page's class-level attribute uses this type to select interactive server rendering,
    /// which the event handlers need in order to run.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
