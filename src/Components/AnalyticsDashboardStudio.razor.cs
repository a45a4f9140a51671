/*
 * Renders and drives the filter and dashboard-loading side of an analytics dashboard component.
 * OnInitializedAsync fetches the dashboard list, and LoadDashboardListAsync picks one dashboard
 * and hands it to LoadDashboardAsync. LoadDashboardAsync resets the filter, drill and edit state,
 * seeds the pending and applied filter selections, and then loads the catalog, automatic filters
 * and frames. FilterControl builds the markup for one filter from that shared state. Computed
 * properties such as ViewerBusy, HasPendingFilters and ActiveFilterCount read the same fields to
 * decide what is disabled or shown. OnAfterRenderAsync applies deferred focus requests and, only
 * in edit mode, sets up the JavaScript dashboard module.
 */
namespace Cyrodor.Analytics.Blazor.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Blazor.Components.Filters;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;

/// <summary>
/// Provides interactive analytics dashboard authoring and consumption.
/// </summary>
public partial class AnalyticsDashboardStudio : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Builds one filter's markup: a wrapper keyed by filter.Id, the input component, an optional
    /// point-drill chip, a source footer, and edit-only actions. Each position uses a fixed
    /// sequence number so Blazor can diff the output, and the conditional branches use their own
    /// numbers.
    /// </summary>
    private RenderFragment FilterControl(AnalyticsDashboardFilter filter) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-dashboard-filter-control");
        // Keying the wrapper on filter.Id lets Blazor move the existing element when
        // MovePinnedFilter reorders filters, rather than matching elements by position.
        builder.SetKey(filter.Id);

        builder.OpenComponent<AnalyticsDashboardFilterInput>(2);
        builder.AddComponentParameter(3, "Filter", filter);
        // The input gets the pending selection, not the applied one, so edits stay local until
        // they are applied.
        builder.AddComponentParameter(4, "Selection", FilterSelection(filter.Id));
        builder.AddComponentParameter(5, "Disabled", ViewerBusy);
        // The callback is created with this component as receiver, so the component re-renders
        // after SetFilterSelection runs.
        builder.AddComponentParameter(
            6,
            "SelectionChanged",
            EventCallback.Factory.Create<AnalyticsDashboardFilterSelection>(
                this,
                selection => SetFilterSelection(filter.Id, selection)));
        // The delegate captures filter, so the child can page value searches by search text and
        // skip offset without knowing which filter it serves.
        builder.AddComponentParameter(
            7,
            "SearchValues",
            new Func<string, int, CancellationToken, Task<AnalyticsFilterValuesPage>>(
                (search, skip, ct) => SearchFilterValuesAsync(filter, search, skip, ct)));
        builder.AddComponentParameter(8, "UseReferenceLabels", FilterUsesReferenceLabels(filter));
        // Label resolution reuses LookupFilterValuesAsync with an empty search and skip 0, passing
        // the already selected values as the last argument.
        builder.AddComponentParameter(
            9,
            "ResolveSelectedLabels",
            new Func<List<string>, CancellationToken, Task<AnalyticsFilterValuesPage>>(
                (values, ct) => LookupFilterValuesAsync(
                    filter,
                    string.Empty,
                    0,
                    ct,
                    values)));
        // The key includes _filterOptionVersion, which LoadDashboardAsync increments. After a
        // dashboard load the key differs, so Blazor creates a new input instance instead of
        // reusing one that holds state from the previous dashboard.
        builder.SetKey((filter, _filterOptionVersion));
        builder.CloseComponent();

        // The chip appears only when PointDrillAppliesTo says the current chart-point drill
        // belongs to this filter, and clicking it clears that drill.
        if (PointDrillAppliesTo(filter))
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "analytics-filter-chip is-drill analytics-filter-point-selection");
            builder.AddAttribute(13, "disabled", ViewerBusy);
            builder.AddAttribute(
                14,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ClearPointDrillFilterAsync));
            builder.AddAttribute(15, "aria-label", PointDrillClearLabel);
            builder.OpenElement(16, "strong");
            builder.AddContent(17, Text("From chart", "من الرسم"));
            builder.AddContent(18, ":");
            builder.CloseElement();
            builder.AddMarkupContent(19, " ");
            builder.OpenElement(20, "span");
            builder.AddContent(21, _pointDrillLabel);
            builder.CloseElement();
            builder.AddMarkupContent(22, " ");
            // The × is hidden from assistive technology because the button's aria-label already
            // describes the action.
            builder.AddMarkupContent(23, "<span aria-hidden=\"true\">×</span>");
            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "analytics-filter-control-footer");
        builder.OpenElement(26, "small");
        builder.AddContent(27, FilterSourceName(filter));
        builder.AddMarkupContent(28, " · ");
        builder.AddContent(29, FilterCoverage(filter));
        builder.CloseElement();
        builder.CloseElement();

        // Configuration, placement and reset buttons render only in edit mode, and each is
        // disabled while ViewerBusy is true.
        if (_editing)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "analytics-dashboard-filter-control-actions");

            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "disabled", ViewerBusy);
            builder.AddAttribute(
                35,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => OpenEditDashboardFilterDialog(filter)));
            builder.AddContent(36, Text("Configure", "إعداد"));
            builder.CloseElement();

            // Main filters get Move to More plus earlier and later buttons. Every other placement
            // gets Pin to main instead.
            if (filter.Placement == AnalyticsFilterPlacement.Main)
            {
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "disabled", ViewerBusy);
                builder.AddAttribute(
                    40,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => SetFilterPlacement(filter, AnalyticsFilterPlacement.More)));
                builder.AddContent(41, Text("Move to More", "نقل إلى المزيد"));
                builder.CloseElement();

                builder.AddMarkupContent(42, " ");
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "type", "button");
                // The first Main filter in _dashboardFilters cannot move earlier. With Main
                // filters A, B and C, A's earlier button and C's later button are disabled. If no
                // Main filter exists, FirstOrDefault yields null, the Id comparison is false, and
                // only ViewerBusy decides.
                builder.AddAttribute(
                    45,
                    "disabled",
                    ViewerBusy
                        || _dashboardFilters.FirstOrDefault(
                            item => item.Placement == AnalyticsFilterPlacement.Main)?.Id == filter.Id);
                builder.AddAttribute(
                    46,
                    "aria-label",
                    Text(
                        "Move " + filter.Name + " filter earlier",
                        "نقل تصفية " + filter.Name + " للأمام"));
                builder.AddAttribute(
                    47,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => MovePinnedFilter(filter, -1)));
                builder.AddMarkupContent(48, "←");
                builder.CloseElement();

                builder.AddMarkupContent(49, " ");
                builder.OpenElement(50, "button");
                builder.AddAttribute(51, "type", "button");
                builder.AddAttribute(
                    52,
                    "disabled",
                    ViewerBusy
                        || _dashboardFilters.LastOrDefault(
                            item => item.Placement == AnalyticsFilterPlacement.Main)?.Id == filter.Id);
                builder.AddAttribute(
                    53,
                    "aria-label",
                    Text(
                        "Move " + filter.Name + " filter later",
                        "نقل تصفية " + filter.Name + " للخلف"));
                builder.AddAttribute(
                    54,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => MovePinnedFilter(filter, 1)));
                builder.AddMarkupContent(55, "→");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "disabled", ViewerBusy);
                builder.AddAttribute(
                    59,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => SetFilterPlacement(filter, AnalyticsFilterPlacement.Main)));
                builder.AddContent(60, Text("Pin to main", "تثبيت في الرئيسية"));
                builder.CloseElement();

                // An Automatic filter that currently appears among the main filters also gets a
                // Move to More button, so it can be pushed out of the main area.
                if (filter.Placement == AnalyticsFilterPlacement.Automatic
                    && MainDashboardFilters.Any(item => item.Id == filter.Id))
                {
                    builder.OpenElement(61, "button");
                    builder.AddAttribute(62, "type", "button");
                    builder.AddAttribute(63, "disabled", ViewerBusy);
                    builder.AddAttribute(
                        64,
                        "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(
                            this,
                            () => SetFilterPlacement(filter, AnalyticsFilterPlacement.More)));
                    builder.AddContent(65, Text("Move to More", "نقل إلى المزيد"));
                    builder.CloseElement();
                }
            }

            // The reset button appears only for filters stored in _dashboardFilters. Filters that
            // exist only through automatic discovery have no stored configuration to remove.
            if (_dashboardFilters.Any(item => item.Id == filter.Id))
            {
                builder.OpenElement(66, "button");
                builder.AddAttribute(67, "type", "button");
                builder.AddAttribute(68, "class", "is-danger");
                builder.AddAttribute(69, "disabled", ViewerBusy);
                builder.AddAttribute(
                    70,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => RemoveDashboardFilter(filter.Id)));
                builder.AddContent(71, Text("Reset configuration", "إعادة ضبط الإعدادات"));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Any one of the five loading or applying flags disables the viewer controls.
    /// </summary>
    private bool ViewerBusy => _busy || _loading || _loadingFrames || _applyingFilters || _drilling;

    /// <summary>
    /// Without a catalog, only the saved dashboard filters are visible. Once the catalog is loaded,
    /// ResolveFilters combines them with saved chart queries and the automatic filters.
    /// </summary>
    private IEnumerable<AnalyticsDashboardFilter> VisibleDashboardFilters =>
        _catalog is null
            ? _dashboardFilters
            : AnalyticsDashboardFilterDiscovery.ResolveFilters(
                _dashboardFilters,
                SavedChartQueries(),
                _catalog,
                _automaticFilters);

    /// <summary>
    /// The count uses applied selections, not pending ones, and an active point drill adds one. For
    /// example, two active filters plus a point drill gives 3.
    /// </summary>
    private int ActiveFilterCount =>
        VisibleDashboardFilters.Count(filter => IsActiveFilter(filter, _appliedFilterSelections))
        + (_pointDrillFilter is null ? 0 : 1);

    /// <summary>
    /// A filter is pending when its pending selection differs from its applied one. A missing
    /// applied entry is compared as an all-null selection with the flag false.
    /// </summary>
    private bool HasPendingFilters => VisibleDashboardFilters.Any(filter =>
        !SameSelection(
            FilterSelection(filter.Id),
            _appliedFilterSelections.GetValueOrDefault(filter.Id)
                ?? new(null, null, null, null, null, false)));

    /// <summary>
    /// Exploration counts active filters, unapplied edits, or any drill level on the stack.
    /// </summary>
    private bool HasExploration => ActiveFilterCount > 0 || HasPendingFilters
        || _drillStates.Count > 0;

    /// <summary>
    /// These two operators need no value, so their selection is complete without input.
    /// </summary>
    private static bool IsValuelessFilter(AnalyticsFilterOperator filterOperator) =>
        filterOperator is AnalyticsFilterOperator.IsEmpty
            or AnalyticsFilterOperator.IsNotEmpty;

    /// <summary>
    /// A filter with no entry in the dictionary is checked against an all-null selection with the
    /// flag false.
    /// </summary>
    private static bool IsActiveFilter(
        AnalyticsDashboardFilter filter,
        IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> values) =>
        AnalyticsDashboardFilterSelectionHelper.IsActive(
            filter,
            values.GetValueOrDefault(filter.Id) ?? new(null, null, null, null, null, false));

    /// <summary>
    /// Any mode other than Filter and Hierarchy gets the linked-chart hint.
    /// </summary>
    private static string DrillHint(AnalyticsDrilldownMode mode) => mode switch
    {
        AnalyticsDrilldownMode.Filter => Text(
            "Select a point to filter matching charts on this dashboard.",
            "اختر نقطة لتصفية الرسوم المرتبطة في هذه اللوحة."),
        AnalyticsDrilldownMode.Hierarchy => Text(
            "Select a point to explore the next level. Use Back to return.",
            "اختر نقطة لاستكشاف المستوى التالي. استخدم رجوع للعودة."),
        _ => Text(
            "Select a point to open its linked chart, filtered to that value.",
            "اختر نقطة لفتح الرسم المرتبط بعد تصفيته بهذه القيمة."),
    };

    /// <summary>
    /// A blank or whitespace-only search shows every dashboard. Otherwise the trimmed text is
    /// matched case-insensitively against Name or NameAr, and a null NameAr never matches.
    /// </summary>
    private IEnumerable<AnalyticsDashboardSummary> VisibleDashboards =>
        _summaries.Where(dashboard => string.IsNullOrWhiteSpace(_dashboardSearch)
            || dashboard.Name.Contains(
                _dashboardSearch.Trim(),
                StringComparison.OrdinalIgnoreCase)
            || (dashboard.NameAr?.Contains(
                _dashboardSearch.Trim(),
                StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// Charts use the same search rule: trimmed, case-insensitive, on Name or NameAr.
    /// </summary>
    private IEnumerable<AnalyticsChartSummary> VisibleCharts =>
        _chartSummaries.Where(chart => string.IsNullOrWhiteSpace(_chartSearch)
            || chart.Name.Contains(_chartSearch.Trim(), StringComparison.OrdinalIgnoreCase)
            || (chart.NameAr?.Contains(_chartSearch.Trim(), StringComparison.OrdinalIgnoreCase)
                ?? false));

    protected override async Task OnInitializedAsync()
    {
        await LoadDashboardListAsync();
    }

    /// <summary>
    /// Each focus flag is cleared before the focus call is awaited, so a later render does not
    /// repeat the request. The JavaScript setup runs only while editing.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_restoreMoreFiltersFocus)
        {
            _restoreMoreFiltersFocus = false;
            // The More filters button is focused only when the canvas is showing and there are
            // More filters to show.
            if (!_showLibrary && MoreDashboardFilters.Any())
            {
                await _moreFiltersButton.FocusAsync();
            }
        }

        if (_focusFilterSearch && _moreFiltersExpanded)
        {
            _focusFilterSearch = false;
            await _filterSearchInput.FocusAsync();
        }

        if (_focusDialogInput)
        {
            _focusDialogInput = false;
            if (_showCreatePanel || _showFilterDialog || _showAddChartDialog)
            {
                await FocusDialogFirstAsync();
            }
        }

        if (!_editing)
        {
            return;
        }

        // The module is imported once and cached. The .NET reference is also created once and
        // reused.
        _dashboardModule ??= await JS.InvokeAsync<IJSObjectReference>(
            "import",
            "./_content/Cyrodor.Analytics.Blazor/cyrodor-analytics-dashboard.js");
        _dotNetReference ??= DotNetObjectReference.Create(this);
        // initialize runs after every render while editing, so the script sees the current root
        // element.
        await _dashboardModule.InvokeVoidAsync("initialize", _rootId, _dotNetReference);
    }

    /// <summary>
    /// Sets _loading and clears _error for the whole operation. Any exception, including one from
    /// LoadDashboardAsync, becomes the _error message, and _loading is reset in finally.
    /// </summary>
    private async Task LoadDashboardListAsync(Guid? selectDashboardId = null)
    {
        _loading = true;
        _error = null;
        try
        {
            IReadOnlyList<AnalyticsDashboardSummary> dashboards =
                await AnalyticsClient.GetDashboardsAsync();
            _summaries.Clear();
            _summaries.AddRange(dashboards);

            // While the library is open and no dashboard was requested, the list is only refreshed
            // and the library stays open.
            if (_showLibrary && selectDashboardId is null)
            {
                return;
            }

            // The dashboard is chosen in this order: the requested id, then the current dashboard
            // if it is still listed, then the first summary. If the current dashboard was deleted,
            // the first summary is chosen. An empty list yields null, which falls through to
            // clearing the canvas.
            Guid? selected = selectDashboardId
                ?? (_dashboard is not null && _summaries.Any(item => item.Id == _dashboard.Id)
                ? _dashboard.Id
                    : _summaries.FirstOrDefault()?.Id);
            if (selected is Guid id)
            {
                // Starting dashboard consumption from the catalog reveals the canvas.
                _showLibrary = false;
                await LoadDashboardAsync(id);
                return;
            }

            // With no dashboard available, the canvas data is cleared and the library is shown.
            _dashboard = null;
            _items.Clear();
            _frames.Clear();
            _showLibrary = true;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Has no error handling of its own, so failures propagate to the caller. It replaces items and
    /// filters, and resets the drill, search, point-drill and selection state.
    /// </summary>
    private async Task LoadDashboardAsync(Guid dashboardId)
    {
        AnalyticsDashboard dashboard = await AnalyticsClient.GetDashboardAsync(dashboardId);
        _dashboard = dashboard;
        _items.Clear();
        // Items are ordered by their layout order before being converted to editors.
        _items.AddRange(dashboard.Items.OrderBy(item => item.Layout.Order)
            .Select(DashboardItemEditor.FromContract));
        _dashboardFilters.Clear();
        _dashboardFilters.AddRange(_dashboard.Filters);
        _moreFiltersExpanded = false;
        _filterSearch = string.Empty;
        _selectionError = null;
        _filtersExpanded = true;
        // Bumping the version changes each filter input's key, so the inputs are rebuilt for the
        // new dashboard.
        _filterOptionVersion++;
        _appliedFilterSelections.Clear();
        _lastRefreshedAt = null;
        _drillStates.Clear();
        _pointDrillFilter = null;
        _pointDrillValue = null;
        _pointDrillLabel = null;
        _filterSelections.Clear();
        foreach (AnalyticsDashboardFilter filter in _dashboardFilters)
        {
            // IsEmpty and IsNotEmpty filters start with the final flag set because they need no
            // value. Every other filter starts empty.
            _filterSelections[filter.Id] = new(
                null,
                null,
                null,
                null,
                null,
                IsValuelessFilter(filter.Operator));
            // Applied selections start equal to the pending ones, so HasPendingFilters is false
            // right after a load.
            _appliedFilterSelections[filter.Id] = _filterSelections[filter.Id];
        }

        _editName = _dashboard.Name;
        // A null Arabic name becomes an empty string for the edit field.
        _editNameAr = _dashboard.NameAr ?? string.Empty;
        _editShowNumbers = _dashboard.ShowNumbers;
        _selectedItem = null;
        // Loading a dashboard always leaves edit mode.
        _editing = false;
        // The catalog is fetched only when the dashboard contains chart items. It is loaded before
        // automatic filters are initialized and frames are loaded.
        if (_items.Any(item => item.ItemKind == AnalyticsDashboardItemKind.Chart))
        {
            await EnsureCatalogAsync();
        }

        InitializeAutomaticFilters();
        await LoadFramesAsync();
    }
}
