/*
 * Builds the join-connection choices offered from catalog relationships, switches chart kinds
 * while keeping presentation defaults and calculations valid, adds measures, reference lines,
 * drill levels, filters and replacement-chart fields, and runs the preview query with a drill-down
 * history. The connection helpers all start from RelatedTableOptions, which reads _catalog,
 * SourceTable and _joins. RunQueryAsync must succeed first, because it sets _previewQuery, and the
 * drill handlers need that before they do anything. Drill steps push the prior PreviewState onto
 * _previewHistory, and PreviewBackAsync pops it. _runningQuery stays set while a query runs, and
 * the preview handlers do nothing while it is set.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Cyrodor.Analytics.Blazor.Components.Charts;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.Drilldown;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace
{
    /// <summary>
    /// Lists every relationship-based way to connect the join at joinIndex to a table that is
    /// already in scope before it. Each option is oriented so that LeftColumn belongs to the
    /// existing table and RightColumn belongs to the new table.
    /// </summary>
    private List<RelatedTableOption> RelatedTableOptions(int joinIndex)
    {
        // With no catalog or no source table there is nothing to relate to, so an empty list comes
        // back.
        if (_catalog is null || SourceTable is null) return [];
        // The set starts with the source table and takes the right tables of earlier joins only,
        // so a table can't be offered twice.
        var usedTableKeys = new HashSet<string>([SourceTable.Id.Key], StringComparer.OrdinalIgnoreCase);
        foreach (var join in _joins.Take(joinIndex)) usedTableKeys.Add(join.RightTableKey);
        var result = new List<RelatedTableOption>();
        foreach (var existing in TablesBefore(joinIndex))
        {
            var existingTable = TableForAlias(existing.Alias);
            if (existingTable is null) continue;
            foreach (var relationship in _catalog.Relationships)
            {
                AnalyticsTableRef? relatedTable = null;
                string? existingColumn = null, relatedColumn = null;
                // A relationship matches in either direction. When the existing table is on the To
                // side, the columns are swapped so the existing column still ends up on the left.
                // A self-relationship matches only the first branch.
                if (SameTable(relationship.FromTable, existingTable.Id))
                {
                    relatedTable = relationship.ToTable;
                    existingColumn = relationship.FromColumn;
                    relatedColumn = relationship.ToColumn;
                }
                else if (SameTable(relationship.ToTable, existingTable.Id))
                {
                    relatedTable = relationship.FromTable;
                    existingColumn = relationship.ToColumn;
                    relatedColumn = relationship.FromColumn;
                }
                // Skips tables that are already used, except the table this join already points
                // at, so the current choice stays selectable. For example, with source Orders and
                // join 0 on Customers, joinIndex 0 may offer Customers, but joinIndex 1 excludes
                // it unless join 1 already targets Customers.
                if (relatedTable is null || (usedTableKeys.Contains(relatedTable.Key) && !(joinIndex < _joins.Count &&
                        _joins[joinIndex].RightTableKey.Equals(relatedTable.Key, StringComparison.OrdinalIgnoreCase)))) continue;
                // The relationship only holds a reference, so it is resolved to the full catalog
                // table. References that aren't in the catalog are dropped.
                var table = FindTable(relatedTable.Key);
                if (table is not null)
                    result.Add(new RelatedTableOption(table, existing.Alias, existingColumn!, relatedColumn!));
            }
        }
        // Several relationships can produce the same connection, so options are de-duplicated by
        // ConnectionKey and then sorted into a stable order by table name, alias and columns.
        return [.. result.DistinctBy(ConnectionKey)
            .OrderBy(option => option.Table.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(option => option.LeftAlias, StringComparer.OrdinalIgnoreCase)
            .ThenBy(option => option.LeftColumn, StringComparer.OrdinalIgnoreCase)
            .ThenBy(option => option.RightColumn, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Keeps only the options that reach the table the join already targets, which leaves just the
    /// choice of columns.
    /// </summary>
    private List<RelatedTableOption> EasyConnectionOptions(int joinIndex, JoinEditor join) =>
        [.. RelatedTableOptions(joinIndex)
            .Where(option => option.Table.Id.Key.Equals(join.RightTableKey, StringComparison.OrdinalIgnoreCase))];

    /// <summary>
    /// Serializes the upper-cased parts as a JSON array. Quoting keeps part boundaries distinct
    /// where plain concatenation could merge them, and upper-casing makes the de-duplication
    /// case-insensitive.
    /// </summary>
    private static string ConnectionKey(RelatedTableOption option) => JsonSerializer.Serialize(new[]
    {
        option.LeftAlias, option.Table.Id.Schema, option.Table.Id.Name, option.LeftColumn, option.RightColumn
    }.Select(value => value.ToUpperInvariant()));

    /// <summary>
    /// Compares all four connection parts case-insensitively. The IsSuggested and
    /// NeedsConnectionChoice flags play no part.
    /// </summary>
    private static bool MatchesConnection(JoinEditor join, RelatedTableOption option)
    {
        return join.LeftAlias.Equals(option.LeftAlias, StringComparison.OrdinalIgnoreCase) &&
               join.RightTableKey.Equals(option.Table.Id.Key, StringComparison.OrdinalIgnoreCase) &&
               join.LeftColumn.Equals(option.LeftColumn, StringComparison.OrdinalIgnoreCase) &&
               join.RightColumn.Equals(option.RightColumn, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects the alias to resolve and both columns to exist on their tables. Otherwise the
    /// null-forgiving access or First throws.
    /// </summary>
    private string ConnectionLabel(int joinIndex, RelatedTableOption option)
    {
        var leftTable = TableForAlias(option.LeftAlias)!;
        var leftColumn = leftTable.Columns.First(column => column.Name.Equals(option.LeftColumn, StringComparison.OrdinalIgnoreCase)).DisplayName;
        var rightColumn = option.Table.Columns.First(column => column.Name.Equals(option.RightColumn, StringComparison.OrdinalIgnoreCase)).DisplayName;
        // The alias is appended only when the left table appears more than once before this join.
        // For example, Customers joined as c1 and c2 gives "Customers (c1) · Id → ...".
        var ambiguous = TablesBefore(joinIndex).Count(table => SameTable(TableForAlias(table.Alias)!.Id, leftTable.Id)) > 1
            ? $" ({option.LeftAlias})"
            : string.Empty;
        return $"{leftTable.DisplayName}{ambiguous} · {leftColumn} → {option.Table.DisplayName} · {rightColumn}";
    }

    /// <summary>
    /// Returns each reachable table once. The join's current right table is put first when it isn't
    /// reachable, so the selection still shows in the list.
    /// </summary>
    private List<AnalyticsTable> EasyTablesForJoin(int joinIndex, JoinEditor join)
    {
        var tables = RelatedTableOptions(joinIndex)
            .Select(option => option.Table)
            .DistinctBy(table => table.Id.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var current = FindTable(join.RightTableKey);
        if (current is not null && tables.All(table => !SameTable(table.Id, current.Id))) tables.Insert(0, current);
        return tables;
    }

    /// <summary>
    /// Copies the option into the join and marks it as a suggested connection that no longer needs
    /// the user to choose.
    /// </summary>
    private static void ApplyRelatedOption(JoinEditor join, RelatedTableOption option)
    {
        join.LeftAlias = option.LeftAlias;
        join.RightTableKey = option.Table.Id.Key;
        join.LeftColumn = option.LeftColumn;
        join.RightColumn = option.RightColumn;
        join.IsSuggested = true;
        join.NeedsConnectionChoice = false;
    }

    /// <summary>
    /// Falls back to the stored column names when display names can't be found, and to a generic
    /// label when either table can't be resolved.
    /// </summary>
    private string EasyConnectionSummary(JoinEditor join)
    {
        var leftTable = TableForAlias(join.LeftAlias);
        var rightTable = FindTable(join.RightTableKey);
        var leftColumn = leftTable?.Columns.FirstOrDefault(column =>
            column.Name.Equals(join.LeftColumn, StringComparison.OrdinalIgnoreCase))?.DisplayName;
        var rightColumn = rightTable?.Columns.FirstOrDefault(column =>
            column.Name.Equals(join.RightColumn, StringComparison.OrdinalIgnoreCase))?.DisplayName;
        return leftTable is not null && rightTable is not null
            ? $"{leftTable.DisplayName} · {leftColumn ?? join.LeftColumn} → {rightTable.DisplayName} · {rightColumn ?? join.RightColumn}"
            : Text("Database relationship", "علاقة من قاعدة البيانات");
    }

    private void SelectChartKind(AnalyticsChartKind kind)
    {
        // The loaded frame and preview query are thrown away when the kind really changes, or when
        // a drilled preview is showing. Choosing the same kind again while not drilled keeps them.
        if (_chartKind != kind || _previewState is not null)
        {
            // Legacy flags and the split field are reset only on a real kind change.
            if (_chartKind != kind)
            {
                _legacyMetricCategory = false;
                _legacyOverallMetric = false;
                _legacyForceRelationship = false;
                _splitFieldKey = string.Empty;
            }
            _frame = null;
            _previewQuery = null;
        }
        // Runs on every call, so re-selecting the current kind also leaves any drill-down.
        ResetPreviewDrill();
        _chartKind = kind;
        // Stacked area and stream graph always get a category X axis.
        if (kind is AnalyticsChartKind.StackedArea or AnalyticsChartKind.StreamGraph)
        {
            _presentation.XAxis.Scale = AnalyticsAxisScale.Category;
        }
        // Stacking is raised to Normal only from None, so any stacking mode already chosen is
        // kept.
        if (kind == AnalyticsChartKind.StackedBar && _presentation.Stacking == AnalyticsStackingMode.None)
        {
            _presentation.Stacking = AnalyticsStackingMode.Normal;
        }
        if (kind is AnalyticsChartKind.Kpi or AnalyticsChartKind.Card)
        {
            _presentation.ShowDataLabels = true;
        }
        if (kind == AnalyticsChartKind.Sparkline)
        {
            _presentation.Compact = true;
            _presentation.ShowLegend = false;
            _presentation.ShowExport = false;
        }
        // These defaults are set when the kind is entered and are not undone when switching to
        // another kind.
        if (kind == AnalyticsChartKind.MusicalScore) _presentation.EnableSonification = true;
        if (kind == AnalyticsChartKind.Boxplot) _presentation.YAxis.Scale = AnalyticsAxisScale.Logarithmic;
        // Table kinds use no aggregation, and an empty value field counts rows. Otherwise the
        // current calculation is kept if it is still allowed.
        if (IsTableKind(kind))
        {
            _calculation = AnalyticsCalculation.None;
        }
        else if (string.IsNullOrWhiteSpace(_valueFieldKey))
        {
            _calculation = AnalyticsCalculation.Count;
        }
        else
        {
            NormalizeCalculation();
        }
        if (!IsTableKind(kind))
        {
            // Extra measures are normalized only for chart kinds; table kinds leave their settings
            // untouched.
            foreach (var measure in _additionalMeasures) NormalizeCalculation(measure);
        }
    }

    /// <summary>
    /// Replaces the main calculation with the first allowed entry when the current one isn't in
    /// AllowedCalculations.
    /// </summary>
    private void NormalizeCalculation()
    {
        var allowed = AllowedCalculations.ToList();
        if (!allowed.Contains(_calculation)) _calculation = allowed.First();
    }

    /// <summary>
    /// The same check for one measure, based on its own field. For example, Sum on a text field
    /// becomes Count, the first entry in the non-number list.
    /// </summary>
    private void NormalizeCalculation(MeasureEditor measure)
    {
        var allowed = AllowedCalculationsFor(measure.FieldKey).ToList();
        if (!allowed.Contains(measure.Calculation)) measure.Calculation = allowed.First();
    }

    /// <summary>
    /// A blank field counts rows. Sum and Average need a number field; the first entry is the
    /// default.
    /// </summary>
    private IEnumerable<AnalyticsCalculation> AllowedCalculationsFor(string? fieldKey)
    {
        if (string.IsNullOrWhiteSpace(fieldKey)) return [AnalyticsCalculation.Count];
        // Fields are looked up with ordinal equality. An unknown key gives the non-number list.
        return AvailableFields.FirstOrDefault(field => field.Key == fieldKey)?.Column.FieldType == AnalyticsFieldType.Number
            ? [AnalyticsCalculation.Sum, AnalyticsCalculation.Average, AnalyticsCalculation.Count, AnalyticsCalculation.DistinctCount, AnalyticsCalculation.Min, AnalyticsCalculation.Max]
            : [AnalyticsCalculation.Count, AnalyticsCalculation.DistinctCount, AnalyticsCalculation.Min, AnalyticsCalculation.Max];
    }

    private void AddMeasure()
    {
        // Chart kinds can add a series only when CanAddSeries allows it; table kinds can always
        // add one.
        if (!IsTableKind(_chartKind) && !CanAddSeries) return;
        // The primary measure counts as series 1, so with no extra measures the new one is named
        // "Series 2". Its color index is the current count plus 1.
        _additionalMeasures.Add(new MeasureEditor
        {
            Calculation = IsTableKind(_chartKind) ? AnalyticsCalculation.None : AnalyticsCalculation.Count,
            Name = IsTableKind(_chartKind)
                ? string.Empty
                : InputFamily == ChartInputFamily.Bullet
                    ? Text("Target", "الهدف")
                    : Text($"Series {_additionalMeasures.Count + 2}", $"السلسلة {_additionalMeasures.Count + 2}"),
            YAxis = CanChooseSeriesType ? 1 : 0,
            Color = DefaultSeriesColor(_additionalMeasures.Count + 1)
        });
    }

    private void AddReferenceLine()
    {
        // Each call adds another line with the same default name and color; nothing prevents
        // duplicates.
        _presentation.ReferenceLines.Add(new AnalyticsReferenceLine
        {
            Name = Text("Target", "الهدف"),
            Color = "#d7658b"
        });
    }

    private void AddDrillLevel()
    {
        // Fields already used by drill levels or by the category are skipped. When all of them are
        // used, the first field is taken anyway, and with no fields nothing is added.
        var used = _drillLevels.Select(level => level.FieldKey).Append(_categoryFieldKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var option = AvailableFields.FirstOrDefault(option => !used.Contains(option.Key))
            ?? AvailableFields.FirstOrDefault();
        if (option is not null) _drillLevels.Add(new DrillLevelEditor { FieldKey = option.Key });
    }

    private void RemoveDrillLevel(DrillLevelEditor level) => _drillLevels.Remove(level);

    private async Task ReplacementChartChangedAsync(ChangeEventArgs eventArgs)
    {
        // Any value that isn't a GUID, including an empty selection, clears the replacement chart.
        _presentation.Drilldown.ReplacementChartId = Guid.TryParse(eventArgs.Value?.ToString(), out var id)
            ? id
            : null;
        // The field key is cleared before loading, so the first field of the newly chosen chart
        // becomes selected.
        _replacementFieldKey = string.Empty;
        await LoadReplacementFieldsAsync();
    }

    private async Task LoadReplacementFieldsAsync()
    {
        _replacementFields.Clear();
        // Loads nothing when no chart is set or when the chart would replace itself, and the list
        // stays empty.
        if (_presentation.Drilldown.ReplacementChartId is not { } id || id == _selectedChartId) return;
        var chart = await AnalyticsClient.GetChartAsync(id);
        AddReplacementFields(chart.Query.Source.Alias, chart.Query.Source.Table);
        foreach (var join in chart.Query.Joins) AddReplacementFields(join.RightTable.Alias, join.RightTable.Table);
        // Keeps the previous field when it still exists, otherwise falls back to the first field
        // or to empty.
        if (!_replacementFields.Any(field => field.Key == _replacementFieldKey))
        {
            _replacementFieldKey = _replacementFields.FirstOrDefault()?.Key ?? string.Empty;
        }
    }

    private void AddReplacementFields(string alias, AnalyticsTableRef tableRef)
    {
        var table = _catalog?.Tables.FirstOrDefault(candidate => SameTable(candidate.Id, tableRef));
        if (table is null) return;
        // Keys take the form alias|column. Tables that aren't in the catalog add no fields.
        _replacementFields.AddRange(table.Columns.Select(column =>
            new ReplacementFieldOption($"{alias}|{column.Name}", $"{table.DisplayName} · {column.DisplayName}", new AnalyticsFieldRef(alias, column.Name))));
    }

    private void AddFilter()
    {
        var field = AvailableFields.FirstOrDefault();
        // New filters start on the first available field. With no fields, no filter is added.
        if (field is not null) _filters.Add(new FilterEditor { FieldKey = field.Key });
    }

    private async Task RunQueryAsync()
    {
        _error = null;
        _runningQuery = true;
        try
        {
            // The presentation is synchronized before the query is built, because the validation
            // below reads it.
            SynchronizePresentation();
            var query = BuildQuery();
            var frame = await AnalyticsClient.QueryAsync(query);
            var dataError = AnalyticsChartDataValidation.Error(
                _chartKind, frame, _presentation, AnalyticsChartDataValidation.QueryValueStartIndex(query));
            if (dataError is not null)
            {
                // A data problem is thrown so the same catch reports it. The earlier frame and
                // preview query stay in place on any failure.
                throw new AnalyticsClientException(dataError);
            }
            _frame = frame;
            _previewQuery = query;
            // A fresh result always starts at the top level, with no drill path.
            ResetPreviewDrill();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _runningQuery = false;
        }
    }

    private void ResetPreviewDrill()
    {
        _previewState = null;
        _previewHistory.Clear();
        _previewNotice = null;
    }

    private async Task OnPreviewPointSelectedAsync(AnalyticsChartPointSelection selection)
    {
        // Ignored while another query or a save is running, or before a preview has been run. An
        // early return inside the try still clears _runningQuery in finally.
        if (_runningQuery || _savingChart || _previewQuery is null) return;
        // The first drill wraps the base preview in a state with an empty path. That state is what
        // gets pushed to history.
        var current = _previewState ?? new PreviewState(_previewQuery, _previewQuery, _chartKind, _chartTitle, _presentation, []);
        var drilldown = current.Presentation.Drilldown;
        _error = null;
        _runningQuery = true;
        try
        {
            PreviewState next;
            switch (drilldown.Mode)
            {
                case AnalyticsDrilldownMode.Hierarchy:
                {
                    // Needs at least two levels and stops at the last one. With 3 levels, the
                    // first click adds level 0, the second adds level 1, and the third is refused
                    // because the path count 2 is at least 2.
                    if (drilldown.Levels.Count < 2 || current.Path.Count >= drilldown.Levels.Count - 1) return;
                    var level = drilldown.Levels[current.Path.Count];
                    var path = current.Path.Append(new AnalyticsDrillPathEntry(
                        level.Field, selection.Category, selection.FilterValue)).ToList();
                    // The query is always rebuilt from the base query and the whole path, not
                    // layered onto the current query.
                    next = current with
                    {
                        Path = path,
                        Query = AnalyticsDrilldownEngine.BuildHierarchyQuery(
                            current.BaseQuery, drilldown.Levels, path)
                    };
                    break;
                }
                case AnalyticsDrilldownMode.ReplaceChart:
                {
                    // Both the chart and the filter field must be set. The new state starts its
                    // own base with an empty path, so the notice becomes empty.
                    if (drilldown.ReplacementChartId is not { } chartId ||
                        drilldown.ReplacementFilterField is null) return;
                    var replacementChart = await AnalyticsClient.GetChartAsync(chartId);
                    var replacementQuery = AnalyticsDrilldownEngine.BuildReplacementQuery(
                        replacementChart.Query, drilldown.ReplacementFilterField, selection.FilterValue);
                    next = new PreviewState(replacementQuery, replacementQuery, replacementChart.Kind,
                        LocalizedName(replacementChart.Name, replacementChart.NameAr),
                        replacementChart.Presentation ?? new AnalyticsChartPresentation(), []);
                    break;
                }
                // Filtering other charts can't be shown in a single preview, so only a notice is
                // set and no state changes.
                case AnalyticsDrilldownMode.Filter:
                    _previewNotice = Text(
                        "Open this chart in a dashboard to test filtering the other charts.",
                        "افتح هذا الرسم في لوحة معلومات لاختبار تصفية الرسوم الأخرى.");
                    return;
                default:
                    return;
            }
            // The query runs before history and state change, so a failure leaves the current
            // drill level intact.
            var frame = await AnalyticsClient.QueryAsync(next.Query);
            _previewHistory.Push(current);
            _previewState = next;
            _frame = frame;
            _previewNotice = string.Join(" › ", next.Path.Select(entry => entry.Label));
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _runningQuery = false;
        }
    }

    private async Task PreviewBackAsync()
    {
        // The state is only peeked here, so a failed query keeps it on the stack.
        if (_runningQuery || !_previewHistory.TryPeek(out var previous)) return;
        _runningQuery = true;
        _error = null;
        try
        {
            var frame = await AnalyticsClient.QueryAsync(previous.Query);
            _previewHistory.Pop();
            // An empty history means the popped state was the wrapped base preview, so the state
            // returns to null. That null is what RunQueryAsync and SelectChartKind treat as not
            // drilled.
            _previewState = _previewHistory.Count == 0 ? null : previous;
            _frame = frame;
            _previewNotice = string.Join(" › ", previous.Path.Select(entry => entry.Label));
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _runningQuery = false;
        }
    }
}
