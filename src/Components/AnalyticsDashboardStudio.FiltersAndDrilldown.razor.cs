/*
 * Lets the dashboard studio define, apply and remove dashboard-wide filters, and handles drilldown
 * when a chart point is clicked. Filter editing runs through a dialog whose working state lives in
 * _filterEditor: the open methods create it, mode and field changes adjust it and re-check the
 * operator and control kind, and SaveDashboardFilter turns it into an AnalyticsDashboardFilter
 * stored in _dashboardFilters with a fresh selection. In view mode, ApplyDashboardFiltersAsync
 * validates the pending selections and copies them into _appliedFilterSelections. Point clicks go
 * to a point filter, a hierarchy step or a replacement chart in _drillStates. Each of these paths
 * ends by awaiting LoadFramesAsync.
 */
using Microsoft.AspNetCore.Components;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;
using Cyrodor.Analytics.Core.Drilldown;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsDashboardStudio : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Recomputed on every read. Fields are grouped case-insensitively by schema, table, column and
    /// field type. ChartCount counts the dashboard items that contribute exactly one field to the
    /// group, so an item that exposes the same column twice is not counted. Groups with no counted
    /// item are dropped. The rest are ordered by ChartCount descending, then by display name in the
    /// current culture ignoring case.
    /// </summary>
    private List<EasyFilterOption> EasyFilterOptions => AllDashboardFields()
        .GroupBy(field => (field.Table.Schema.ToUpperInvariant(), field.Table.Name.ToUpperInvariant(), field.Field.Column.ToUpperInvariant(), field.FieldType))
        .Select(group =>
        {
            // The first field in the group supplies the labels and the key. The key joins schema,
            // table, numeric field type and column with '|' and keeps that field's casing, and the
            // other methods match it with ordinal equality.
            var field = group.First();
            return new EasyFilterOption(
                $"{field.Table.Schema}|{field.Table.Name}|{(int)field.FieldType}|{field.Field.Column}",
                field.TableName + " · " + field.DisplayName,
                field.Field.Column,
                field.Table,
                field.FieldType,
                group.GroupBy(field => field.DashboardItemId).Count(fields => fields.Count() == 1),
                field.TableName,
                field.DisplayName);
        })
        .Where(option => option.ChartCount > 0)
        .OrderByDescending(option => option.ChartCount)
        .ThenBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    private async Task OpenAddDashboardFilterDialogAsync()
    {
        // Adding a filter is only possible in edit mode while nothing else is loading or busy.
        if (_busy || _loading || !_editing)
        {
            return;
        }
        // A filter needs at least one chart item. Without one, the method returns before _busy is
        // set.
        if (_items.All(item => item.ItemKind != AnalyticsDashboardItemKind.Chart))
        {
            _error = Text("Add at least one saved chart before creating a dashboard filter.", "أضف رسماً محفوظاً واحداً على الأقل قبل إنشاء عامل تصفية للوحة.");
            return;
        }
        _busy = true;
        try
        {
            // An exception here or while building the editor is shown through _error and leaves
            // the dialog closed.
            await EnsureCatalogAsync();
            // The new editor starts on the highest-ranked option, or receives null when no option
            // exists.
            _filterEditor = DashboardFilterEditor.Create(EasyFilterOptions.FirstOrDefault());
            _filterDialogError = null;
            _showFilterDialog = true;
            _focusDialogInput = true;
        }
        catch (Exception exception)
        {
            _error = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private void OpenEditDashboardFilterDialog(AnalyticsDashboardFilter filter)
    {
        if (!_editing || ViewerBusy)
        {
            return;
        }
        // Unlike the add path, this does not load the catalogue; it refuses to open while _catalog
        // is still null.
        if (_catalog is null)
        {
            _error = Text("The analytics catalogue is not available yet.", "دليل التحليلات غير متاح بعد.");
            return;
        }
        var editor = DashboardFilterEditor.FromContract(filter);
        // An AutoMatch filter preselects its field only when exactly one option matches the saved
        // field type, column (ignoring case) and table. A null MatchTable accepts any table. Zero
        // or several matches leave the key empty, so the user must pick a field again.
        if (filter.Mode == AnalyticsDashboardFilterMode.AutoMatch)
        {
            var visibleOptions = EasyFilterOptions.Where(option =>
                option.FieldType == filter.FieldType &&
                option.Column.Equals(filter.MatchColumn, StringComparison.OrdinalIgnoreCase) &&
                (filter.MatchTable is null || AnalyticsDashboardFilterEngine.SameTable(option.Table, filter.MatchTable))).ToList();
            editor.EasyFieldKey = visibleOptions.Count == 1 ? visibleOptions[0].Key : string.Empty;
        }
        _filterEditor = editor;
        _filterDialogError = null;
        _showFilterDialog = true;
        _focusDialogInput = true;
    }

    /// <summary>
    /// Closing discards the editor, so any unsaved changes are lost.
    /// </summary>
    private void CloseDashboardFilterDialog()
    {
        _showFilterDialog = false;
        _filterEditor = null;
        _filterDialogError = null;
    }

    private void SetFilterMode(AnalyticsDashboardFilterMode mode)
    {
        if (_filterEditor is null || _filterEditor.Mode == mode)
        {
            return;
        }
        _filterDialogError = null;
        // Switching to Chart mode with a known easy field builds a temporary AutoMatch filter from
        // that option. ResolveTargets then fills AdvancedFields with one "alias|column" key per
        // chart the automatic match would reach. If there is no matching option or no catalogue,
        // AdvancedFields keeps whatever it already held.
        if (mode == AnalyticsDashboardFilterMode.Chart &&
            EasyFilterOptions.FirstOrDefault(option => option.Key == _filterEditor.EasyFieldKey) is { } easyOption &&
            _catalog is not null)
        {
            var source = new AnalyticsDashboardFilter(_filterEditor.Id, _filterEditor.Name, _filterEditor.NameAr, AnalyticsDashboardFilterMode.AutoMatch, easyOption.Column, easyOption.FieldType, _filterEditor.Operator, [], easyOption.Table, AnalyticsFilterControlKind.Automatic, AnalyticsFilterPlacement.Inline);
            _filterEditor.AdvancedFields.Clear();
            foreach (var target in AnalyticsDashboardFilterEngine.ResolveTargets(source, CurrentChartQueries(), _catalog))
            {
                _filterEditor.AdvancedFields[target.DashboardItemId] = $"{target.Field.TableAlias}|{target.Field.Column}";
            }
        }
        else if (mode == AnalyticsDashboardFilterMode.AutoMatch && string.IsNullOrWhiteSpace(_filterEditor.EasyFieldKey))
        {
            var option = EasyFilterOptions.FirstOrDefault(candidate => candidate.FieldType == _filterEditor.FieldType) ?? EasyFilterOptions.FirstOrDefault();
            _filterEditor.EasyFieldKey = option?.Key ?? string.Empty;
            if (option is not null)
            {
                _filterEditor.FieldType = option.FieldType;
            }
        }
        // The mode is set only after the conversion above. Normalizing comes last because the
        // field type may have just changed.
        _filterEditor.Mode = mode;
        NormalizeFilterOperator();
        NormalizeControlKind();
    }

    private void EasyFilterFieldChanged(ChangeEventArgs eventArgs)
    {
        if (_filterEditor is null)
        {
            return;
        }
        _filterEditor.EasyFieldKey = eventArgs.Value?.ToString() ?? string.Empty;
        // A key with no matching option is stored, but the field type and name are left as they
        // were.
        if (EasyFilterOptions.FirstOrDefault(candidate => candidate.Key == _filterEditor.EasyFieldKey) is { } selected)
        {
            _filterEditor.FieldType = selected.FieldType;
            // The name follows the chosen field for new filters or blank names only; an existing
            // filter keeps its name.
            if (_filterEditor.IsNew || string.IsNullOrWhiteSpace(_filterEditor.Name))
            {
                _filterEditor.Name = selected.DisplayName;
            }
            NormalizeFilterOperator();
            NormalizeControlKind();
        }
    }

    private void AdvancedFilterFieldChanged(Guid itemId, string? key)
    {
        if (_filterEditor is null)
        {
            return;
        }
        _filterDialogError = null;
        // An empty choice disconnects that chart from the filter.
        if (string.IsNullOrWhiteSpace(key))
        {
            _filterEditor.AdvancedFields.Remove(itemId);
            return;
        }
        var selected = ResolveField(itemId, key);
        // A key that no longer resolves is ignored without an error.
        if (selected is null)
        {
            return;
        }
        // The new field is compared with the type of the first other connected chart whose field
        // resolves. For example, if chart A uses a Number field and chart B picks a Date field,
        // the error is shown and B keeps its previous key.
        var firstType = _filterEditor.AdvancedFields
            .Where(entry => entry.Key != itemId)
            .Select(entry => ResolveField(entry.Key, entry.Value)?.FieldType)
            .FirstOrDefault(type => type.HasValue);
        if (firstType.HasValue && firstType != selected.FieldType)
        {
            _filterDialogError = Text("Choose fields with the same data type for every chart.", "اختر حقولاً من نوع البيانات نفسه لكل الرسوم.");
            return;
        }
        _filterEditor.AdvancedFields[itemId] = key;
        _filterEditor.FieldType = selected.FieldType;
        if (_filterEditor.IsNew || string.IsNullOrWhiteSpace(_filterEditor.Name))
        {
            _filterEditor.Name = selected.DisplayName;
        }
        NormalizeFilterOperator();
        NormalizeControlKind();
    }

    /// <summary>
    /// With no editor open, the Text operator list is used.
    /// </summary>
    private IEnumerable<AnalyticsFilterOperator> AllowedFilterOperators => FilterOperatorsFor(_filterEditor?.FieldType ?? AnalyticsFieldType.Text);

    /// <summary>
    /// The comparisons a specific condition offers for a field type; the first is the default.
    /// </summary>
    private static IEnumerable<AnalyticsFilterOperator> FilterOperatorsFor(AnalyticsFieldType fieldType) => fieldType switch
    {
        AnalyticsFieldType.Number or AnalyticsFieldType.Date or AnalyticsFieldType.DateTime =>
        [
            AnalyticsFilterOperator.Equals, AnalyticsFilterOperator.NotEquals, AnalyticsFilterOperator.GreaterThan, AnalyticsFilterOperator.GreaterThanOrEqualTo,
            AnalyticsFilterOperator.LessThan, AnalyticsFilterOperator.LessThanOrEqualTo, AnalyticsFilterOperator.IsEmpty, AnalyticsFilterOperator.IsNotEmpty
        ],
        AnalyticsFieldType.Boolean => [AnalyticsFilterOperator.Equals, AnalyticsFilterOperator.NotEquals, AnalyticsFilterOperator.IsEmpty, AnalyticsFilterOperator.IsNotEmpty],
        _ =>
        [
            AnalyticsFilterOperator.Equals, AnalyticsFilterOperator.NotEquals, AnalyticsFilterOperator.Contains, AnalyticsFilterOperator.StartsWith,
            AnalyticsFilterOperator.IsEmpty, AnalyticsFilterOperator.IsNotEmpty
        ]
    };

    /// <summary>
    /// Keeps the operator valid for the current type by falling back to the first allowed one. For
    /// example, Contains on a text field becomes Equals when the field switches to Number.
    /// </summary>
    private void NormalizeFilterOperator()
    {
        if (_filterEditor is null)
        {
            return;
        }
        var allowed = FilterOperatorsFor(_filterEditor.FieldType).ToList();
        if (!allowed.Contains(_filterEditor.Operator))
        {
            _filterEditor.Operator = allowed.First();
        }
    }

    private async Task SaveDashboardFilter()
    {
        if (_filterEditor is null || !_editing || ViewerBusy)
        {
            return;
        }
        _filterDialogError = null;
        // A blank name stops the save before anything is built or stored.
        if (string.IsNullOrWhiteSpace(_filterEditor.Name))
        {
            _filterDialogError = Text("Give this filter a name.", "أدخل اسماً لعامل التصفية.");
            return;
        }
        string? matchColumn = null;
        AnalyticsTableRef? matchTable = null;
        var targets = new List<AnalyticsDashboardFilterTarget>();
        // An AutoMatch filter stores its column and table and has no explicit targets. Chart mode
        // does the reverse, taking targets from AdvancedFields and leaving the match column and
        // table null.
        if (_filterEditor.Mode == AnalyticsDashboardFilterMode.AutoMatch)
        {
            var option = EasyFilterOptions.FirstOrDefault(candidate => candidate.Key == _filterEditor.EasyFieldKey);
            if (option is null)
            {
                _filterDialogError = Text("Choose the field this filter should control.", "اختر الحقل الذي يتحكم فيه عامل التصفية.");
                return;
            }
            matchColumn = option.Column;
            matchTable = option.Table;
            _filterEditor.FieldType = option.FieldType;
        }
        else
        {
            // Entries whose key no longer resolves are dropped silently. At least one resolvable
            // target is still required.
            foreach (var entry in _filterEditor.AdvancedFields)
            {
                if (ResolveField(entry.Key, entry.Value) is { } field)
                {
                    targets.Add(new AnalyticsDashboardFilterTarget(entry.Key, field.Field));
                }
            }
            if (targets.Count == 0)
            {
                _filterDialogError = Text("Connect this filter to at least one chart.", "اربط عامل التصفية برسم واحد على الأقل.");
                return;
            }
        }
        // The name is trimmed, and the Arabic name passes through CleanOptional.
        var filter = new AnalyticsDashboardFilter(
            _filterEditor.Id,
            _filterEditor.Name.Trim(),
            CleanOptional(_filterEditor.NameAr),
            _filterEditor.Mode,
            matchColumn,
            _filterEditor.FieldType,
            DefinitionFilterOperator(),
            targets,
            matchTable,
            _filterEditor.ControlKind,
            _filterEditor.Placement);
        // When the id belongs to an entry in _automaticFilters and the saved filter differs from
        // it in mode, type, column or table (or either table is missing), it is detached. Copies
        // and selections under the old id are removed, and it is re-added under a new Guid.
        var existingAutomatic = _automaticFilters.FirstOrDefault(candidate => candidate.Id == filter.Id);
        if (existingAutomatic is not null &&
            (filter.Mode != AnalyticsDashboardFilterMode.AutoMatch ||
             filter.FieldType != existingAutomatic.FieldType ||
             !string.Equals(filter.MatchColumn, existingAutomatic.MatchColumn, StringComparison.OrdinalIgnoreCase) ||
             filter.MatchTable is null ||
             existingAutomatic.MatchTable is null ||
             !AnalyticsDashboardFilterEngine.SameTable(filter.MatchTable, existingAutomatic.MatchTable)))
        {
            _dashboardFilters.RemoveAll(candidate => candidate.Id == filter.Id);
            _filterSelections.Remove(filter.Id);
            _appliedFilterSelections.Remove(filter.Id);
            filter = filter with { Id = Guid.NewGuid() };
        }
        // Inserts or replaces the filter by id.
        var index = _dashboardFilters.FindIndex(candidate => candidate.Id == filter.Id);
        if (index < 0)
        {
            _dashboardFilters.Add(filter);
        }
        else
        {
            _dashboardFilters[index] = filter;
        }
        // Saving always resets the selection: every value slot is null and the final flag comes
        // from IsValuelessFilter for the operator.
        _filterSelections[filter.Id] = new AnalyticsDashboardFilterSelection(
            null,
            null,
            null,
            null,
            null,
            IsValuelessFilter(filter.Operator));
        // Any applied selection is dropped, so the saved filter has no effect until Apply runs
        // again.
        _appliedFilterSelections.Remove(filter.Id);
        CloseDashboardFilterDialog();
        await LoadFramesAsync();
    }

    private async Task RemoveDashboardFilter(Guid filterId)
    {
        if (ViewerBusy || !_editing)
        {
            return;
        }
        // Removes the filter together with its pending and applied selections.
        _dashboardFilters.RemoveAll(filter => filter.Id == filterId);
        _filterSelections.Remove(filterId);
        _appliedFilterSelections.Remove(filterId);
        await LoadFramesAsync();
    }

    private async Task ApplyDashboardFiltersAsync()
    {
        if (ViewerBusy)
        {
            return;
        }
        _applyingFilters = true;
        _error = null;
        try
        {
            await EnsureCatalogAsync();
            // Every visible filter is validated before anything changes. The first failure
            // prefixes the localized filter name, expands the filter panel and returns, leaving
            // the previously applied selections in place.
            foreach (var filter in VisibleDashboardFilters)
            {
                var validationError = AnalyticsDashboardFilterSelectionHelper.Validate(filter, FilterSelection(filter.Id));
                if (validationError is not null)
                {
                    _selectionError = LocalizedName(filter.Name, filter.NameAr) + ": " + validationError;
                    _filtersExpanded = true;
                    return;
                }
            }
            _selectionError = null;
            // Applied selections are rebuilt from scratch, so filters that are no longer visible
            // lose theirs. Each entry is passed through CopySelection.
            _appliedFilterSelections.Clear();
            foreach (var filter in VisibleDashboardFilters)
            {
                _appliedFilterSelections[filter.Id] = CopySelection(FilterSelection(filter.Id));
            }
            await LoadFramesAsync();
        }
        catch (Exception exception)
        {
            // Failures from the catalogue or from loading frames are reported through _error;
            // _applyingFilters is reset in every case.
            _error = exception.Message;
        }
        finally
        {
            _applyingFilters = false;
        }
    }

    private async Task OnChartPointSelectedAsync(DashboardItemEditor item, AnalyticsChartPointSelection selection)
    {
        // Drilldown only runs in view mode, for items that have a query.
        if (_editing || ViewerBusy || item.Query is null)
        {
            return;
        }
        var renderedChart = GetRenderedChart(item);
        var drilldown = renderedChart.Presentation.Drilldown;
        _drilling = true;
        try
        {
            // A mode not handled below does nothing apart from toggling _drilling.
            switch (drilldown.Mode)
            {
                case AnalyticsDrilldownMode.Filter:
                    await ApplyPointDrillFilterAsync(item, renderedChart, selection);
                    break;
                case AnalyticsDrilldownMode.Hierarchy:
                    await DrillHierarchyAsync(item, drilldown, selection);
                    break;
                case AnalyticsDrilldownMode.ReplaceChart:
                    await ReplaceChartAsync(item, drilldown, selection);
                    break;
            }
        }
        catch (Exception exception)
        {
            _error = exception.Message;
        }
        finally
        {
            _drilling = false;
        }
    }

    private async Task ApplyPointDrillFilterAsync(DashboardItemEditor item, RenderedDashboardChart renderedChart, AnalyticsChartPointSelection selection)
    {
        await EnsureCatalogAsync();
        if (_catalog is null || renderedChart.Query is null)
        {
            return;
        }
        // The category is the field of the first selection with no calculation. Without one, or
        // without a matching filter field on this chart, the click is ignored silently.
        var category = renderedChart.Query.Selections.FirstOrDefault(candidate => candidate.Calculation == AnalyticsCalculation.None)?.Field;
        if (category is null)
        {
            return;
        }
        var option = AnalyticsDashboardFilterEngine.GetFields(item.Id, renderedChart.Query, _catalog)
            .FirstOrDefault(field => SameField(field.Field, category));
        if (option is null)
        {
            return;
        }
        // Each click builds a new single-choice Equals filter with a new id and replaces any
        // earlier point filter. The clicked value and label are stored beside it.
        _pointDrillFilter = new AnalyticsDashboardFilter(
            Guid.NewGuid(),
            option.DisplayName,
            null,
            AnalyticsDashboardFilterMode.AutoMatch,
            category.Column,
            option.FieldType,
            AnalyticsFilterOperator.Equals,
            [],
            option.Table,
            AnalyticsFilterControlKind.SingleChoice,
            AnalyticsFilterPlacement.Inline);
        _pointDrillValue = selection.FilterValue;
        _pointDrillLabel = selection.Category;
        await LoadFramesAsync();
    }

    private async Task DrillHierarchyAsync(DashboardItemEditor item, AnalyticsDrilldownOptions drilldown, AnalyticsChartPointSelection selection)
    {
        // Fewer than two levels leave nothing to drill into.
        if (drilldown.Levels.Count < 2)
        {
            _error = Text("Configure at least two hierarchy levels for this chart.", "قم بإعداد مستويين على الأقل للتسلسل الهرمي لهذا الرسم.");
            return;
        }
        // Drill state is created lazily, once per dashboard item.
        if (!_drillStates.TryGetValue(item.Id, out var state))
        {
            state = new DrillRuntimeState();
            _drillStates[item.Id] = state;
        }
        // The path holds at most Levels.Count - 1 entries. For example, with three levels two
        // clicks are accepted and a third is ignored.
        if (state.HierarchyPath.Count >= drilldown.Levels.Count - 1)
        {
            return;
        }
        // Each entry pairs the field of the current depth with the clicked value; the first click
        // records the level-0 field.
        var field = drilldown.Levels[state.HierarchyPath.Count].Field;
        state.HierarchyPath.Add(new AnalyticsDrillPathEntry(field, selection.Category, selection.FilterValue));
        await LoadFramesAsync();
    }

    private async Task ReplaceChartAsync(DashboardItemEditor item, AnalyticsDrilldownOptions drilldown, AnalyticsChartPointSelection selection)
    {
        // A replacement must name a chart other than this item's own chart, together with a filter
        // field.
        if (drilldown.ReplacementChartId is not { } replacementChartId || drilldown.ReplacementFilterField is null || replacementChartId == item.ChartId)
        {
            _error = Text("Choose a replacement chart and its filter field in the chart settings.", "اختر الرسم البديل وحقل التصفية في إعدادات الرسم.");
            return;
        }
        // Fetched charts are cached by id, so later drills to the same chart skip the client call.
        if (!_replacementChartCache.TryGetValue(replacementChartId, out var replacementChart))
        {
            replacementChart = await AnalyticsClient.GetChartAsync(replacementChartId);
            _replacementChartCache[replacementChartId] = replacementChart;
        }
        // The item's whole state is replaced, which discards any hierarchy path.
        _drillStates[item.Id] = new DrillRuntimeState
        {
            ReplacementChart = replacementChart,
            ReplacementFilterField = drilldown.ReplacementFilterField,
            ReplacementValue = selection.FilterValue
        };
        await LoadFramesAsync();
    }

    private async Task DrillBackAsync(DashboardItemEditor item)
    {
        if (ViewerBusy || !_drillStates.TryGetValue(item.Id, out var state))
        {
            return;
        }
        // With an empty hierarchy path, as after a replacement drill, going back removes the state
        // entirely.
        if (state.HierarchyPath.Count == 0)
        {
            _drillStates.Remove(item.Id);
        }
        else
        {
            // Otherwise one level is popped. For example, a path of two entries goes to one, then
            // to none, and the state is removed once the path is empty and no replacement chart is
            // set.
            state.HierarchyPath.RemoveAt(state.HierarchyPath.Count - 1);
            if (state.HierarchyPath.Count == 0 && state.ReplacementChart is null)
            {
                _drillStates.Remove(item.Id);
            }
        }
        await LoadFramesAsync();
    }

    private async Task ClearPointDrillFilterAsync()
    {
        if (ViewerBusy)
        {
            return;
        }
        // Clears the point filter together with its stored value and label.
        _pointDrillFilter = null;
        _pointDrillValue = null;
        _pointDrillLabel = null;
        await LoadFramesAsync();
    }

    private async Task ClearDashboardFiltersAsync()
    {
        if (ViewerBusy)
        {
            return;
        }
        _selectionError = null;
        // Every selection is emptied with the final flag false, unlike the save path, which takes
        // that flag from IsValuelessFilter.
        foreach (var filterId in _filterSelections.Keys.ToList())
        {
            _filterSelections[filterId] = new AnalyticsDashboardFilterSelection(null, null, null, null, null, false);
        }
        _pointDrillFilter = null;
        _pointDrillValue = null;
        _pointDrillLabel = null;
        // The cleared selections then go through ApplyDashboardFiltersAsync, so they are validated
        // and applied like user input.
        await ApplyDashboardFiltersAsync();
    }
}
