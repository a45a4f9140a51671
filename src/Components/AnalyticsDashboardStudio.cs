/*
 * Backs the dashboard's filter panel. It discovers automatic filters from saved chart queries,
 * splits visible filters into main and "more" groups, and edits where pinned filters sit and in
 * what order. Pending selections in _filterSelections are edited, copied and compared against
 * _appliedFilterSelections, while clearing a single filter reloads frames at once. Value lookups
 * resolve a filter's first target chart and narrow that chart's query by the other applied filters
 * and any chart-point drill before asking the analytics client for a page. The filter editor's
 * control kind and operator are kept consistent with the field type.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;

namespace Cyrodor.Analytics.Blazor.Components;
public partial class AnalyticsDashboardStudio : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// ToggleMoreFilters sets _focusFilterSearch when the panel opens and _restoreMoreFiltersFocus
    /// when it closes.
    /// </summary>
    private bool _moreFiltersExpanded;
    private bool _focusFilterSearch;
    private string? _selectionError;
    private int _filterOptionVersion;
    private ElementReference _filterSearchInput;
    private ElementReference _moreFiltersButton;
    private bool _restoreMoreFiltersFocus;
    private AnalyticsCatalog? _catalog;
    private AnalyticsDashboard? _dashboard;
    /// <summary>
    /// The point drill acts as an extra filter with _pointDrillValue as its single value when
    /// filter values are looked up, and _pointDrillLabel only feeds the clear-button text.
    /// </summary>
    private AnalyticsDashboardFilter? _pointDrillFilter;
    private string? _pointDrillValue;
    private string? _pointDrillLabel;
    private DashboardItemEditor? _selectedItem;
    private DashboardFilterEditor? _filterEditor;
    private Guid? _selectedChartId;
    private Guid? _duplicateSourceId;
    private bool _busy;
    private bool _editing;
    private bool _focusDialogInput;
    private ElementReference _dialogFirstInput;
    private ElementReference _dialogLastButton;
    private ElementReference _filterFieldInput;
    private bool _loadingFrames;
    private bool _drilling;
    private DateTimeOffset? _lastRefreshedAt;
    private bool _showAddChartDialog;
    private bool _showFilterDialog;
    private bool _showCreatePanel;
    private bool _applyingFilters;
    private bool _newDashboardShowNumbers;
    private bool _editShowNumbers;
    private int _frameLoadVersion;
    private string? _error;
    private string? _filterDialogError;
    private IJSObjectReference? _dashboardModule;
    private DotNetObjectReference<AnalyticsDashboardStudio>? _dotNetReference;
    /// <summary>
    /// Keeps only chart items that have a query, so the null-forgiving Query! cannot see null. A
    /// new list is built on every call.
    /// </summary>
    private List<AnalyticsDashboardChartQuery> SavedChartQueries() => _items.Where(item => item.ItemKind == AnalyticsDashboardItemKind.Chart && item.Query is not null)
        .Select(item => new AnalyticsDashboardChartQuery(item.Id, item.Query!)).ToList();
    /// <summary>
    /// The list is cleared first, so with no catalog it stays empty rather than keeping stale
    /// filters.
    /// </summary>
    private void InitializeAutomaticFilters()
    {
        _automaticFilters.Clear();
        if (_catalog is null) return;
        _automaticFilters.AddRange(AnalyticsDashboardFilterDiscovery.Discover(SavedChartQueries(), _catalog));
    }
    /// <summary>
    /// Compares only the two-letter language code, so any Arabic regional culture such as ar-EG or
    /// ar-SA counts.
    /// </summary>
    private static bool IsArabic => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";
    /// <summary>
    /// Validate returns non-null for a problem. A filter with no stored selection is checked
    /// against an empty default selection.
    /// </summary>
    private bool HasInvalidFilterSelections => VisibleDashboardFilters.Any(filter => AnalyticsDashboardFilterSelectionHelper
        .Validate(filter, FilterSelection(filter.Id)) is not null);

    /// <summary>
    /// Empty without a catalog, which sends every visible filter into MoreDashboardFilters.
    /// </summary>
    private IReadOnlyList<AnalyticsDashboardFilter> MainDashboardFilters => _catalog is null
        ? []
        : AnalyticsDashboardFilterDiscovery.MainFilters([.. VisibleDashboardFilters], SavedChartQueries(), _catalog);

    /// <summary>
    /// The complement of the main filters by Id, keeping the order of VisibleDashboardFilters.
    /// </summary>
    private IReadOnlyList<AnalyticsDashboardFilter> MoreDashboardFilters
    {
        get
        {
            var mainIds = MainDashboardFilters.Select(filter => filter.Id).ToHashSet();
            return [.. VisibleDashboardFilters.Where(filter => !mainIds.Contains(filter.Id))];
        }
    }

    /// <summary>
    /// A blank search matches everything. The name, Arabic name, match column and source name are
    /// joined with spaces and searched with the trimmed term, ignoring case, so " sales " matches a
    /// filter whose source table is "Sales Orders".
    /// </summary>
    private bool MatchesFilterSearch(AnalyticsDashboardFilter filter) => string.IsNullOrWhiteSpace(_filterSearch) ||
        $"{filter.Name} {filter.NameAr} {filter.MatchColumn} {FilterSourceName(filter)}".Contains(
            _filterSearch.Trim(), StringComparison.CurrentCultureIgnoreCase);

    private void ToggleMoreFilters()
    {
        _moreFiltersExpanded = !_moreFiltersExpanded;
        // The outer filter area is always opened, so the "more" section is visible whenever it is
        // expanded.
        _filtersExpanded = true;
        _focusFilterSearch = _moreFiltersExpanded;
        if (!_moreFiltersExpanded)
            _restoreMoreFiltersFocus = true;
    }

    private void HandleMoreFiltersKeyDown(KeyboardEventArgs args)
    {
        // Other keys, and Escape while the panel is closed, do nothing.
        if (args.Key is "Escape" && _moreFiltersExpanded)
            ToggleMoreFilters();
    }
    private void SetFilterPlacement(AnalyticsDashboardFilter filter, AnalyticsFilterPlacement placement)
    {
        // Ignored outside edit mode or while the viewer is busy. A filter not yet in
        // _dashboardFilters, such as an automatic one, is appended; otherwise it is replaced in
        // place so its position is kept.
        if (!_editing || ViewerBusy) return;
        var index = _dashboardFilters.FindIndex(candidate => candidate.Id == filter.Id);
        if (index < 0) { _dashboardFilters.Add(filter with { Placement = placement }); return; }
        _dashboardFilters[index] = filter with { Placement = placement };
    }

    private void MovePinnedFilter(AnalyticsDashboardFilter filter, int offset)
    {
        // Only single steps up or down are accepted.
        if (!_editing || ViewerBusy || offset is not (-1 or 1)) return;
        // The neighbour is found among Main-placed filters, but the swap happens in the full list,
        // so unpinned filters between them stay put. For [A main, X more, B main], moving A by +1
        // gives [B, X, A].
        var pinned = _dashboardFilters.Where(candidate => candidate.Placement == AnalyticsFilterPlacement.Main).ToList();
        var index = pinned.FindIndex(candidate => candidate.Id == filter.Id);
        // The first pinned filter cannot move up, the last cannot move down, and an unpinned
        // filter is ignored.
        if (index < 0 || index + offset < 0 || index + offset >= pinned.Count) return;
        var currentIndex = _dashboardFilters.FindIndex(candidate => candidate.Id == filter.Id);
        var otherIndex = _dashboardFilters.FindIndex(candidate => candidate.Id == pinned[index + offset].Id);
        (_dashboardFilters[currentIndex], _dashboardFilters[otherIndex]) = (_dashboardFilters[otherIndex], _dashboardFilters[currentIndex]);
    }
    /// <summary>
    /// A missing id yields a fresh empty selection that is not stored.
    /// </summary>
    private AnalyticsDashboardFilterSelection FilterSelection(Guid id) => _filterSelections.GetValueOrDefault(id)
        ?? new AnalyticsDashboardFilterSelection();

    /// <summary>
    /// With no drill filter, the field name parts come out empty.
    /// </summary>
    private string PointDrillClearLabel => Text(
        "Clear chart selection for " + _pointDrillFilter?.Name + ": " + _pointDrillLabel,
        "مسح اختيار الرسم لحقل " + LocalizedName(_pointDrillFilter?.Name ?? string.Empty,
            _pointDrillFilter?.NameAr) + ": " + _pointDrillLabel);

    /// <summary>
    /// True when this filter and the drill filter resolve to at least one target with the same
    /// dashboard item and field.
    /// </summary>
    private bool PointDrillAppliesTo(AnalyticsDashboardFilter filter)
    {
        if (_pointDrillFilter is null || _catalog is null)
            return false;
        var charts = CurrentChartQueries();
        var pointTargets = AnalyticsDashboardFilterEngine.ResolveTargets(
            _pointDrillFilter, charts, _catalog);
        return AnalyticsDashboardFilterEngine.ResolveTargets(filter, charts, _catalog)
            .Any(target => pointTargets.Any(point =>
                point.DashboardItemId == target.DashboardItemId && SameField(point.Field, target.Field)));
    }
    private void SetFilterSelection(Guid id, AnalyticsDashboardFilterSelection selection)
    {
        if (ViewerBusy) return;
        // A copy is stored so later changes to the caller's Values list cannot alter pending
        // state.
        _filterSelections[id] = CopySelection(selection);
        _selectionError = null;
    }
    /// <summary>
    /// The record copy gets its own Values list, and null stays null.
    /// </summary>
    private static AnalyticsDashboardFilterSelection CopySelection(AnalyticsDashboardFilterSelection selection)
        => selection with { Values = selection.Values is null ? null : [.. selection.Values] };
    /// <summary>
    /// Null and empty strings compare equal. Values compare as ordinal sets, so order and
    /// duplicates are ignored and null equals empty: ["a","b","a"] matches ["b","a"].
    /// </summary>
    private static bool SameSelection(AnalyticsDashboardFilterSelection left, AnalyticsDashboardFilterSelection right)
        => string.Equals(left.Value ?? "", right.Value ?? "", StringComparison.Ordinal)
            && string.Equals(left.From ?? "", right.From ?? "", StringComparison.Ordinal)
            && string.Equals(left.To ?? "", right.To ?? "", StringComparison.Ordinal)
            && string.Equals(left.DatePreset ?? "", right.DatePreset ?? "", StringComparison.Ordinal)
            && left.Enabled == right.Enabled
            && (left.Values ?? []).ToHashSet(StringComparer.Ordinal).SetEquals(right.Values ?? []);
    private void DiscardFilterChanges()
    {
        // Pending selections are rebuilt from copies of the applied ones, so entries that exist
        // only as pending edits are dropped.
        if (ViewerBusy) return;
        _filterSelections.Clear();
        foreach (var item in _appliedFilterSelections)
            _filterSelections[item.Key] = CopySelection(item.Value);
        _selectionError = null;
    }
    private async Task ClearSingleFilterAsync(Guid id)
    {
        if (ViewerBusy) return;
        // Resets both the pending and the applied state before reloading, so clearing takes effect
        // without a separate apply step.
        _filterSelections[id] = new AnalyticsDashboardFilterSelection();
        _appliedFilterSelections.Remove(id);
        _selectionError = null;
        await LoadFramesAsync();
    }

    private string FilterSourceName(AnalyticsDashboardFilter filter)
    {
        // There are three fallbacks: no catalog or an unknown field gives "Dashboard", and a
        // filter with no target gives "Unconnected filters". Only the first resolved target is
        // used.
        if (_catalog is null) return Text("Dashboard", "لوحة المعلومات");
        var target = AnalyticsDashboardFilterEngine.ResolveTargets(
            filter, CurrentChartQueries(), _catalog).FirstOrDefault();
        if (target is null) return Text("Unconnected filters", "تصفية غير مرتبطة");
        var field = AllDashboardFields().FirstOrDefault(field =>
            field.DashboardItemId == target.DashboardItemId && SameField(field.Field, target.Field));
        return field?.TableName ?? Text("Dashboard", "لوحة المعلومات");
    }

    /// <summary>
    /// No selected values are passed, so search pages hold 50 values.
    /// </summary>
    private Task<AnalyticsFilterValuesPage> SearchFilterValuesAsync(AnalyticsDashboardFilter filter, string search,
        int skip, CancellationToken ct) => LookupFilterValuesAsync(filter, search, skip, ct);

    private bool FilterUsesReferenceLabels(AnalyticsDashboardFilter filter)
    {
        // Assumes every targeted field's table and column exist in the catalog, since First throws
        // otherwise. Columns are matched ignoring case.
        if (_catalog is null) return false;
        var charts = CurrentChartQueries();
        var targets = AnalyticsDashboardFilterEngine.ResolveTargets(filter, charts, _catalog);
        return charts.SelectMany(chart => AnalyticsDashboardFilterEngine.GetFields(
                chart.DashboardItemId, chart.Query, _catalog))
            .Where(field => targets.Any(target => target.DashboardItemId == field.DashboardItemId
                && SameField(target.Field, field.Field)))
            .Any(field => _catalog.Tables.First(table => table.Id == field.Table).Columns
                .First(column => column.Name.Equals(field.Field.Column, StringComparison.OrdinalIgnoreCase)).ReferenceLabel is not null);
    }

    private async Task<AnalyticsFilterValuesPage> LookupFilterValuesAsync(AnalyticsDashboardFilter filter,
        string search, int skip, CancellationToken ct, List<string>? selectedValues = null)
    {
        // Both failure cases throw AnalyticsClientException with English and Arabic messages for
        // the caller to show.
        if (_catalog is null)
            throw new AnalyticsClientException(Text("Data fields are not available. Reload the dashboard.",
                "الحقول غير متاحة. أعد تحميل اللوحة."));
        var charts = CurrentChartQueries();
        var target = AnalyticsDashboardFilterEngine.ResolveTargets(filter, charts, _catalog).FirstOrDefault()
            ?? throw new AnalyticsClientException(Text(
                "This filter is not connected to a chart. Update its connections in Edit dashboard.",
                "عامل التصفية غير مرتبط برسم. حدّث الارتباطات في تعديل اللوحة."));
        // Single requires exactly one chart with the target's item id.
        var source = charts.Single(chart => chart.DashboardItemId == target.DashboardItemId);
        // Uses applied selections, not pending ones, and excludes the filter itself, so its own
        // choice never narrows its option list.
        var others = VisibleDashboardFilters.Where(other => other.Id != filter.Id && IsActiveFilter(other, _appliedFilterSelections)).ToList();
        // The dictionary is copied so the drill entry is never written into
        // _appliedFilterSelections.
        var selections = new Dictionary<Guid, AnalyticsDashboardFilterSelection>(_appliedFilterSelections);
        if (_pointDrillFilter is not null)
        {
            others.Add(_pointDrillFilter);
            selections[_pointDrillFilter.Id] = new AnalyticsDashboardFilterSelection(_pointDrillValue);
        }
        var scoped = AnalyticsDashboardFilterEngine.Apply(
            source.DashboardItemId, source.Query, others, selections, charts, _catalog);
        // The page size is 50 for plain searches and 100 when selected values are being resolved.
        return await AnalyticsClient.GetFilterValuesAsync(new AnalyticsFilterValuesRequest(scoped, target.Field, search, skip,
            selectedValues is null ? 50 : 100) { SelectedValues = selectedValues }, ct);
    }
    /// <summary>
    /// Automatic, a searchable list and a specific condition are always offered. The range and
    /// single-choice kinds depend on the field type, and only these three remain when no editor is open.
    /// </summary>
    private IEnumerable<AnalyticsFilterControlKind> AllowedControlKinds
    {
        get
        {
            yield return AnalyticsFilterControlKind.Automatic;
            yield return AnalyticsFilterControlKind.SearchableList;
            // Unknown field types are also offered single choice.
            if (_filterEditor?.FieldType is AnalyticsFieldType.Text or AnalyticsFieldType.Boolean or AnalyticsFieldType.Unknown) yield return AnalyticsFilterControlKind.SingleChoice;
            if (_filterEditor?.FieldType is AnalyticsFieldType.Date or AnalyticsFieldType.DateTime) yield return AnalyticsFilterControlKind.DateRange;
            if (_filterEditor?.FieldType is AnalyticsFieldType.Integer or AnalyticsFieldType.Decimal) yield return AnalyticsFilterControlKind.NumberRange;
            yield return AnalyticsFilterControlKind.SpecificCondition;
        }
    }

    private void NormalizeControlKind()
    {
        // Falls back to Automatic when the current field type no longer allows the kind, for
        // example NumberRange after the field becomes Text.
        if (_filterEditor is not null && !AllowedControlKinds.Contains(_filterEditor.ControlKind))
            _filterEditor.ControlKind = AnalyticsFilterControlKind.Automatic;
    }

    /// <summary>
    /// SpecificCondition keeps the editor's operator. NotIn survives only for a searchable list, or
    /// for Automatic on Text or Boolean fields. Everything else, including a missing editor,
    /// becomes In, so NotIn on an Automatic Date field turns into In.
    /// </summary>
    private AnalyticsFilterOperator DefinitionFilterOperator()
        => _filterEditor?.ControlKind == AnalyticsFilterControlKind.SpecificCondition ? _filterEditor.Operator
        : _filterEditor?.Operator == AnalyticsFilterOperator.NotIn && (_filterEditor.ControlKind == AnalyticsFilterControlKind.SearchableList
            || _filterEditor.ControlKind == AnalyticsFilterControlKind.Automatic && _filterEditor.FieldType is AnalyticsFieldType.Text or AnalyticsFieldType.Boolean) ? AnalyticsFilterOperator.NotIn
        : AnalyticsFilterOperator.In;

    /// <summary>
    /// Automatic and any unlisted kind share the default label.
    /// </summary>
    private static string ControlKindName(AnalyticsFilterControlKind kind) => kind switch
    {
        AnalyticsFilterControlKind.SearchableList => Text("Searchable value list", "قائمة قيم قابلة للبحث"),
        AnalyticsFilterControlKind.SingleChoice => Text("Single choice", "اختيار واحد"),
        AnalyticsFilterControlKind.DateRange => Text("Date range & shortcuts", "نطاق تاريخ واختصارات"),
        AnalyticsFilterControlKind.NumberRange => Text("Number range", "نطاق أرقام"),
        AnalyticsFilterControlKind.SpecificCondition => Text("Specific condition", "شرط محدد"),
        _ => Text("Automatic — based on the field", "تلقائي — حسب الحقل"),
    };
}
