/*
 * Runs, views and edits the charts, labels and dividers of the open dashboard. LoadFramesAsync
 * queries each chart item, with the active dashboard filters and any point drill filter applied,
 * and stores results in _frames or messages in _itemErrors. A counter, _frameLoadVersion, lets a
 * newer load, a switch to the library or an item removal make an older load still awaiting a query
 * discard its results. Viewer actions return early while ViewerBusy is true or editing is on.
 * Editor actions change _items and _dashboardFilters locally until SaveConfigurationAsync sends
 * them, in list order, to the server. GetRenderedChart layers an item's drill state over its saved
 * query, and CurrentChartQueries hands those rendered queries to the filter engine.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;
using Cyrodor.Analytics.Core.Drilldown;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsDashboardStudio : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Incrementing _frameLoadVersion marks this call as the newest load. After every await the
    /// captured version is compared, so a superseded call stops without writing frames or errors
    /// and leaves _loadingFrames to whichever code owns it now.
    /// </summary>
    private async Task LoadFramesAsync()
    {
        InitializeAutomaticFilters();
        // Frames and errors are cleared up front, so a chart that fails or is skipped shows
        // nothing from the previous load.
        var loadVersion = ++_frameLoadVersion; _loadingFrames = true; _filterOptionVersion++; _frames.Clear();
        // Rendered queries of all charts are taken once, before any await, and passed to the
        // filter engine for every item.
        _itemErrors.Clear(); var chartQueries = CurrentChartQueries();
        // Only applied selections count here, not the pending _filterSelections. The dictionary is
        // copied so the point drill value below never lands in _appliedFilterSelections.
        var filters = VisibleDashboardFilters.Where(filter => IsActiveFilter(filter, _appliedFilterSelections)).ToList();
        var values = new Dictionary<Guid, AnalyticsDashboardFilterSelection>(_appliedFilterSelections);
        // A point drill acts as one extra filter whose value overrides any entry with the same id
        // in the copied selections.
        if (_pointDrillFilter is not null)
        {
            filters.Add(_pointDrillFilter);
            values[_pointDrillFilter.Id] = new AnalyticsDashboardFilterSelection(_pointDrillValue);
        }
        try
        {
            // The ToList snapshot keeps the loop valid if _items changes while a query is awaited.
            foreach (var item in _items.Where(item => item.ItemKind == AnalyticsDashboardItemKind.Chart).ToList())
            {
                var rendered = GetRenderedChart(item);
                if (rendered.Query is null)
                {
                    // A chart without a query gets a localized message and the loop moves on; this
                    // error also keeps _lastRefreshedAt from updating.
                    _itemErrors[item.Id] = Text("Chart query is missing.", "استعلام الرسم مفقود.");
                    continue;
                }
                try
                {
                    // With no catalog loaded or no active filter, the chart's own query runs
                    // unchanged. Otherwise the filter engine rewrites it for this item id, given
                    // every filter, value and sibling chart query.
                    var query = _catalog is null || filters.Count == 0
                        ? rendered.Query
                        : AnalyticsDashboardFilterEngine.Apply(
                            item.Id,
                            rendered.Query,
                            filters,
                            values,
                            chartQueries,
                            _catalog);
                    var frame = await AnalyticsClient.QueryAsync(query);
                    if (loadVersion != _frameLoadVersion) return;
                    _frames[item.Id] = frame;
                }
                catch (Exception exception)
                {
                    if (loadVersion != _frameLoadVersion) return;
                    // A failed query is recorded only for its own item; the remaining charts still
                    // load.
                    _itemErrors[item.Id] = exception.Message;
                }
            }
            // The refresh time moves only when this load is still current and no item failed. For
            // example, three charts with one failure leave the previous timestamp.
            if (loadVersion == _frameLoadVersion && _itemErrors.Count == 0)
                _lastRefreshedAt = DateTimeOffset.Now;
        }
        finally { if (loadVersion == _frameLoadVersion) _loadingFrames = false; }
    }
    private async Task RefreshDashboardAsync()
    {
        // Refresh clears the error and reruns LoadFramesAsync, and does nothing while no dashboard
        // is open.
        if (ViewerBusy || _editing || _dashboard is null) return;
        _error = null;
        await LoadFramesAsync();
    }
    /// <summary>
    /// Pending and applied selections, drill states and the point drill are all cleared, so the
    /// reload runs each chart's saved query with only automatic filters, if any, still active.
    /// </summary>
    private async Task ResetDashboardViewAsync()
    {
        if (ViewerBusy || _editing) return;
        _moreFiltersExpanded = false;
        _filterSearch = string.Empty;
        _selectionError = null;
        _filterSelections.Clear();
        _appliedFilterSelections.Clear();
        _drillStates.Clear();
        _pointDrillFilter = null;
        _pointDrillValue = null;
        _pointDrillLabel = null;
        _error = null;
        await LoadFramesAsync();
    }
    /// <summary>
    /// A value that does not parse as a Guid is ignored.
    /// </summary>
    private async Task DashboardChangedAsync(ChangeEventArgs eventArgs)
    { if (Guid.TryParse(eventArgs.Value?.ToString(), out var id)) await OpenDashboardAsync(id); }
    private async Task OpenDashboardAsync(Guid dashboardId)
    {
        if (ViewerBusy || _editing) return;
        _loading = true;
        _error = null;
        // The library is hidden only after the dashboard loads. On failure it stays visible and
        // the exception message goes to _error.
        try { await LoadDashboardAsync(dashboardId); _showLibrary = false; }
        catch (Exception exception) { _error = exception.Message; }
        finally { _loading = false; }
    }
    private void ShowDashboardLibrary()
    {
        if (ViewerBusy || _editing) return;
        // Bumping the version makes any in-flight load drop its results. _loadingFrames is cleared
        // here because that load's finally block will no longer touch it.
        _frameLoadVersion++;
        _loadingFrames = false;
        _showLibrary = true; _selectedItem = null; _error = null;
    }
    private void HandleDialogKeyDown(KeyboardEventArgs args)
    {
        // Escape closes all three dialogs together, but not while _busy is set, so a dialog with a
        // request in flight stays open.
        if (args.Key != "Escape" || _busy) return;
        CloseCreatePanel();
        CloseAddChartDialog();
        CloseDashboardFilterDialog();
    }
    /// <summary>
    /// When the add-chart dialog lists no charts, focus goes to _dialogLastButton instead of
    /// _dialogFirstInput.
    /// </summary>
    private async Task FocusDialogFirstAsync() => await (_showAddChartDialog && _chartSummaries.Count == 0 ? _dialogLastButton : _dialogFirstInput).FocusAsync();
    private async Task FocusDialogLastAsync() => await _dialogLastButton.FocusAsync();
    /// <summary>
    /// A null _duplicateSourceId makes SubmitCreatePanelAsync create a new dashboard instead of
    /// duplicating one.
    /// </summary>
    private void OpenCreateDashboard()
    {
        if (_busy || _loading || _editing) return;
        _error = null; _duplicateSourceId = null;
        _newDashboardName = string.Empty;
        _newDashboardNameAr = string.Empty;
        _newDashboardShowNumbers = false;
        _showCreatePanel = true; _focusDialogInput = true;
    }
    private void OpenDuplicateDashboard()
    {
        if (_dashboard is null || ViewerBusy || _editing) return;
        _duplicateSourceId = _dashboard.Id;
        _error = null;
        // The copy's English name is the current name plus a localized "copy" suffix, while the
        // Arabic name is carried over as is.
        _newDashboardName = _dashboard.Name + " " + Text("copy", "نسخة");
        _newDashboardNameAr = _dashboard.NameAr ?? string.Empty;
        _newDashboardShowNumbers = _dashboard.ShowNumbers;
        _showCreatePanel = true; _focusDialogInput = true;
    }
    private void CloseCreatePanel()
    { _showCreatePanel = false; _duplicateSourceId = null; }
    private async Task SubmitCreatePanelAsync()
    {
        // A blank or whitespace-only English name blocks submission; the Arabic name may be empty.
        if (_busy || string.IsNullOrWhiteSpace(_newDashboardName)) return;
        // Captured before CloseCreatePanel clears _duplicateSourceId, which would otherwise make
        // every submit look new.
        var isNew = _duplicateSourceId is null;
        _busy = true; _error = null;
        try
        {
            var dashboard = _duplicateSourceId is { } sourceId
                ? await AnalyticsClient.DuplicateDashboardAsync(sourceId, new DuplicateAnalyticsDashboardRequest(_newDashboardName, _newDashboardNameAr, _newDashboardShowNumbers))
                : await AnalyticsClient.CreateDashboardAsync(new CreateAnalyticsDashboardRequest(_newDashboardName, _newDashboardNameAr, _newDashboardShowNumbers));
            CloseCreatePanel();
            await LoadDashboardListAsync(dashboard.Id);
            // Only a newly created dashboard opens in edit mode, and only if the list reload left
            // it open with the library hidden. Duplicates open for viewing.
            _editing = isNew && !_showLibrary && _dashboard?.Id == dashboard.Id;
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _busy = false; }
    }
    private async Task ToggleEditingAsync()
    {
        if (ViewerBusy) return;
        _error = null;
        // This branch never sets _editing itself; it only reloads the open dashboard from the
        // server with _busy set.
        if (_editing)
        {
            if (_dashboard is not null)
            {
                _busy = true;
                try { await LoadDashboardAsync(_dashboard.Id); }
                catch (Exception exception) { _error = exception.Message; }
                finally { _busy = false; }
            }
            return;
        }
        if (_dashboard is not null)
        {
            // Name and number settings are copied into edit buffers, so _dashboard stays unchanged
            // until a save.
            _editing = true;
            _moreFiltersExpanded = false;
            _filtersExpanded = true;
            _editName = _dashboard.Name;
            _editNameAr = _dashboard.NameAr ?? string.Empty;
            _editShowNumbers = _dashboard.ShowNumbers;
        }
    }
    private async Task SaveConfigurationAsync()
    {
        if (_dashboard is null || ViewerBusy || !_editing) return;
        _busy = true; _error = null;
        try
        {
            // The Select index becomes each item's order, so the item at position 2 in _items is
            // saved with order 2.
            var request = new UpdateAnalyticsDashboardRequest(
                _editName,
                _editNameAr,
                _editShowNumbers,
                _items
                .Select((item, order) => item.ToContract(order))
                .ToList(),
                _dashboardFilters.ToList());
            var dashboard = await AnalyticsClient.UpdateDashboardAsync(_dashboard.Id, request);
            await LoadDashboardListAsync(dashboard.Id);
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _busy = false; }
    }
    private async Task DeleteDashboardAsync()
    {
        if (_dashboard is null || ViewerBusy || _editing) return;
        // The browser's confirm dialog is shown via JS interop; cancelling leaves everything as it
        // was.
        if (!await JS.InvokeAsync<bool>("confirm", Text($"Delete dashboard '{_dashboard.Name}'?", $"هل تريد حذف لوحة المعلومات '{_dashboard.Name}'؟")))
            return;
        _busy = true;
        try
        {
            await AnalyticsClient.DeleteDashboardAsync(_dashboard.Id);
            // The open dashboard is cleared and the library shown before the list reloads without
            // a dashboard id.
            _dashboard = null; _showLibrary = true; await LoadDashboardListAsync();
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _busy = false; }
    }
    private void AddLabel()
    {
        var item = DashboardItemEditor.Create(AnalyticsDashboardItemKind.Label, Text("Section label", "عنوان القسم"));
        // Labels span the full 12-column row and show their text once, as the label.
        item.Width = 12;
        item.TitleIsHidden = true;
        _items.Add(item); _selectedItem = item;
    }
    private void AddDivider()
    {
        var item = DashboardItemEditor.Create(AnalyticsDashboardItemKind.Divider, Text("Divider", "فاصل"));
        // Dividers, like labels, take the full row with the title hidden.
        item.Width = 12;
        item.TitleIsHidden = true;
        _items.Add(item); _selectedItem = item;
    }
    private void SelectItem(DashboardItemEditor item) => _selectedItem = item;
    private void CloseItemSettings() => _selectedItem = null;
    private void RemoveItem(DashboardItemEditor item)
    {
        // Cancels any in-flight load, which would otherwise write a frame for an item that no
        // longer exists.
        _frameLoadVersion++;
        _loadingFrames = false;
        _items.Remove(item); _frames.Remove(item.Id); _itemErrors.Remove(item.Id);
        _drillStates.Remove(item.Id);
        // The removed chart is dropped from every filter's targets, and a Chart-mode filter left
        // with no target is removed.
        var updatedFilters = _dashboardFilters
            .Select(filter => filter with { Targets = filter.Targets.Where(target => target.DashboardItemId != item.Id).ToList() })
            .Where(filter => filter.Mode != AnalyticsDashboardFilterMode.Chart || filter.Targets.Count > 0)
            .ToList();
        // Filters dropped because their last chart target was removed also lose their pending and
        // applied selections. A filter in another mode stays, even with no targets left.
        foreach (var filter in _dashboardFilters.Where(filter => updatedFilters.All(updated => updated.Id != filter.Id)))
        {
            _filterSelections.Remove(filter.Id);
            _appliedFilterSelections.Remove(filter.Id);
        }
        // The list is refilled in place rather than replaced with a new instance.
        _dashboardFilters.Clear();
        _dashboardFilters.AddRange(updatedFilters);
        if (_selectedItem?.Id == item.Id) _selectedItem = null;
    }
    private void MoveItem(DashboardItemEditor item, int delta)
    {
        // Clamping turns a move past either end into a no-op. For example, moving the first item
        // by -1 gives newIndex 0, equal to index.
        var index = _items.IndexOf(item); var newIndex = Math.Clamp(index + delta, 0, _items.Count - 1);
        if (index == newIndex) return; _items.RemoveAt(index); _items.Insert(newIndex, item);
    }
    /// <summary>
    /// Width is kept in 2–12 and each margin in 0–10, then any total over 12 columns is taken from
    /// the trailing margin first. For example, width 12 with margins 2 and 1 gives overflow 3:
    /// after drops 1 to 0, then before drops 2 to 0.
    /// </summary>
    private void NormalizeSelectedLayout()
    {
        if (_selectedItem is null) return;
        _selectedItem.Width = Math.Clamp(_selectedItem.Width, 2, 12);
        _selectedItem.MarginBefore = Math.Clamp(_selectedItem.MarginBefore, 0, 10);
        _selectedItem.MarginAfter = Math.Clamp(_selectedItem.MarginAfter, 0, 10);
        var overflow = _selectedItem.Width
            + _selectedItem.MarginBefore
            + _selectedItem.MarginAfter - 12;
        if (overflow <= 0) return;
        var reduceAfter = Math.Min(overflow, _selectedItem.MarginAfter);
        _selectedItem.MarginAfter -= reduceAfter;
        overflow -= reduceAfter;
        if (overflow > 0) _selectedItem.MarginBefore = Math.Max(0, _selectedItem.MarginBefore - overflow);
    }
    private async Task OpenAddChartDialogAsync()
    {
        // Works only in edit mode. The chart list is fetched again on every opening, and the first
        // chart is preselected, or none if the list is empty.
        if (_busy || _loading || !_editing) return; _busy = true; _error = null;
        try
        {
            var charts = await AnalyticsClient.GetChartsAsync();
            _chartSummaries.Clear(); _chartSummaries.AddRange(charts); _chartSearch = string.Empty;
            _selectedChartId = _chartSummaries.FirstOrDefault()?.Id;
            _showAddChartDialog = true; _focusDialogInput = true;
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _busy = false; }
    }
    private async Task AddSelectedChartAsync()
    {
        if (_selectedChartId is not { } selectedChartId || _busy) return; _busy = true; _error = null;
        try
        {
            // The chart is fetched and its query run before the item is added, so a failure adds
            // nothing. The stored frame comes from the chart's unfiltered query.
            var chart = await AnalyticsClient.GetChartAsync(selectedChartId);
            var frame = await AnalyticsClient.QueryAsync(chart.Query);
            var item = DashboardItemEditor.CreateChart(chart);
            _items.Add(item); _frames[item.Id] = frame; _selectedItem = item; CloseAddChartDialog();
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _busy = false; }
    }
    private void CloseAddChartDialog()
    { _showAddChartDialog = false; _selectedChartId = null; }
    private async Task AddFirstChartAsync()
    {
        if (_busy || _loading) return;
        // If no dashboard is open, ToggleEditingAsync leaves editing off, and the dialog call then
        // returns without opening.
        if (!_editing) await ToggleEditingAsync();
        await OpenAddChartDialogAsync();
    }
    private async Task EnsureCatalogAsync()
    {
        // The catalog is fetched on first need and reused afterwards; if the fetch throws, it
        // stays null and is retried next time.
        _catalog ??= await AnalyticsClient.GetCatalogAsync();
    }
    /// <summary>
    /// Without drill state the item's saved query is used. With one, a replacement chart applies
    /// first, and only when chart, field and value are all set. A hierarchy path is then applied on
    /// top, using the drilldown levels of whichever presentation is in effect.
    /// </summary>
    private RenderedDashboardChart GetRenderedChart(DashboardItemEditor item)
    {
        if (item.Query is null)
            return new RenderedDashboardChart(item.Title, item.ChartKind, null, item.Presentation);
        if (!_drillStates.TryGetValue(item.Id, out var state))
            return new RenderedDashboardChart(item.Title, item.ChartKind, item.Query, item.Presentation);
        var rendered = new RenderedDashboardChart(
            item.Title, item.ChartKind, item.Query, item.Presentation);
        if (state.ReplacementChart is not null && state.ReplacementFilterField is not null && state.ReplacementValue is not null)
            rendered = new RenderedDashboardChart(LocalizedName(state.ReplacementChart.Name, state.ReplacementChart.NameAr), state.ReplacementChart.Kind,
                AnalyticsDrilldownEngine.BuildReplacementQuery(state.ReplacementChart.Query, state.ReplacementFilterField, state.ReplacementValue),
                state.ReplacementChart.Presentation ?? new AnalyticsChartPresentation());
        if (state.HierarchyPath.Count > 0)
            return new RenderedDashboardChart(
                rendered.Title, rendered.Kind,
                AnalyticsDrilldownEngine.BuildHierarchyQuery(
                    rendered.Query, rendered.Presentation.Drilldown.Levels,
                    state.HierarchyPath),
                rendered.Presentation);
        return rendered;
    }
    /// <summary>
    /// Uses rendered queries, so the filter engine and field lists see each chart as currently
    /// drilled. Items without a query are left out.
    /// </summary>
    private List<AnalyticsDashboardChartQuery> CurrentChartQueries() =>
        _items
        .Where(item => item.ItemKind == AnalyticsDashboardItemKind.Chart && item.Query is not null)
        .Select(item => new AnalyticsDashboardChartQuery(item.Id, GetRenderedChart(item).Query!))
        .ToList();
    /// <summary>
    /// Field references match when table alias and column agree, ignoring case.
    /// </summary>
    private static bool SameField(AnalyticsFieldRef left, AnalyticsFieldRef right)
        => left.TableAlias.Equals(right.TableAlias, StringComparison.OrdinalIgnoreCase)
            && left.Column.Equals(right.Column, StringComparison.OrdinalIgnoreCase);
    private List<AnalyticsDashboardFieldOption> AllDashboardFields()
    {
        // With no catalog loaded, no fields are offered. Otherwise each chart's query yields its
        // fields, tagged with that chart's item id.
        return _catalog is null
            ? []
            : CurrentChartQueries()
                .SelectMany(chart => AnalyticsDashboardFilterEngine.GetFields(
                    chart.DashboardItemId, chart.Query, _catalog))
                .ToList();
    }
    private IEnumerable<AnalyticsDashboardFieldOption> FieldsForItem(Guid itemId)
    {
        var available = AllDashboardFields().Where(field => field.DashboardItemId == itemId);
        // In Chart mode, fields are limited to the type already chosen for another chart,
        // so all advanced fields share one type.
        if (_filterEditor is not { Mode: AnalyticsDashboardFilterMode.Chart })
            return available;
        // Takes the type of the first field chosen for any other chart that resolves to a type,
        // skipping entries that do not resolve. For example, a date field picked on one chart
        // limits this chart's options to date fields; with no other choice, every field of this
        // item is offered.
        var otherType = _filterEditor.AdvancedFields
            .Where(entry => entry.Key != itemId)
            .Select(entry => ResolveField(entry.Key, entry.Value)?.FieldType)
            .Where(type => type.HasValue)
            .FirstOrDefault();
        return otherType.HasValue
            ? available.Where(field => field.FieldType == otherType.Value)
            : available;
    }
}
