/*
 * Turns the workspace's editing state into an analytics query and a chart presentation, then
 * previews, saves or deletes charts through AnalyticsClient. BuildQuery checks the source table,
 * joins and field choices, builds the selections, and adds the filters, joins, sorts and row
 * limit. SynchronizePresentation copies the palette, drilldown and series settings into
 * _presentation, and SaveChartAsync calls it before BuildQuery. Both can throw
 * AnalyticsClientException with a bilingual message, which the save path shows in _error. Field
 * keys have the form "alias|column", and ResolveField, FieldOptions and the other alias and table
 * helpers use them to look up tables and columns case-insensitively.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace
{
    /// <summary>
    /// Throws AnalyticsClientException as soon as any choice is missing or inconsistent, so a
    /// returned query always has a source table, resolved fields and unique selection names.
    /// </summary>
    AnalyticsQuery BuildQuery()
    {
        if (SourceTable is null)
        {
            throw new AnalyticsClientException(Text("Choose a starting table.", "اختر جدولاً أساسياً."));
        }

        if (_joins.Any(join => join.NeedsConnectionChoice))
        {
            throw new AnalyticsClientException(Text(
                "Choose which connection to use for the related data before previewing or saving.",
                "اختر طريقة ربط البيانات المرتبطة قبل المعاينة أو الحفظ."));
        }

        ValidateChartInputs();
        var source = new AnalyticsQueryTable(SourceTable.Id, _sourceAlias);
        var selections = new List<AnalyticsSelection>();
        // In table kinds every selection is a raw column with AnalyticsCalculation.None, and the
        // optional custom headings replace the column display names.
        if (_chartKind is AnalyticsChartKind.Table or AnalyticsChartKind.SummaryTable)
        {
            if (!string.IsNullOrWhiteSpace(_categoryFieldKey))
            {
                var resolved = ResolveField(_categoryFieldKey);
                selections.Add(new(resolved.Reference, AnalyticsCalculation.None, string.IsNullOrWhiteSpace(_categoryColumnName) ? resolved.Column.DisplayName : _categoryColumnName.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(_valueFieldKey))
            {
                var resolved = ResolveField(_valueFieldKey);
                // If the value column's display name matches a heading already added, it is
                // prefixed with its table name, e.g. "Name" under a category heading "Name"
                // becomes "Customers Name".
                var headingName = selections.Any(selection => selection.Name.Equals(resolved.Column.DisplayName, StringComparison.OrdinalIgnoreCase))
                    ? $"{resolved.Table.DisplayName} {resolved.Column.DisplayName}" : resolved.Column.DisplayName;
                selections.Add(new(resolved.Reference, AnalyticsCalculation.None, string.IsNullOrWhiteSpace(_valueColumnName) ? headingName : _valueColumnName.Trim()));
            }
            foreach (var measure in _additionalMeasures)
            {
                var resolved = ResolveField(measure.FieldKey);
                var headingName = string.IsNullOrWhiteSpace(measure.Name) ? resolved.Column.DisplayName : measure.Name.Trim();
                // Only automatic names are made unique here, with the table name and the next
                // position, e.g. "Orders Amount 3" when two selections exist. A duplicate name the
                // user typed is left for the check after both branches.
                if (string.IsNullOrWhiteSpace(measure.Name) && selections.Any(selection => selection.Name.Equals(headingName, StringComparison.OrdinalIgnoreCase)))
                {
                    headingName = $"{resolved.Table.DisplayName} {headingName} {selections.Count + 1}";
                }
                selections.Add(new(resolved.Reference, AnalyticsCalculation.None, headingName));
            }
            if (selections.Count == 0)
            {
                throw new AnalyticsClientException(Text("Choose at least one table column.", "اختر عموداً واحداً على الأقل للجدول."));
            }
            if (_chartKind == AnalyticsChartKind.SummaryTable && string.IsNullOrWhiteSpace(_categoryFieldKey))
            {
                throw new AnalyticsClientException(Text("Choose a field to group rows by.", "اختر حقلاً لتجميع الصفوف."));
            }
        }
        else
        {
            // For charts, the category comes first, then either the relationship target or the
            // split field, never both. The value or row count comes next, followed by any
            // additional measures.
            if (HasCategory)
            {
                if (string.IsNullOrWhiteSpace(_categoryFieldKey)) throw new AnalyticsClientException(Text("Choose what to show along the chart.", "اختر ما تريد عرضه على الرسم."));
                var category = ResolveField(_categoryFieldKey);
                selections.Add(new(category.Reference, AnalyticsCalculation.None, category.Column.DisplayName));
            }
            if (UsesRelationshipFields)
            {
                if (string.IsNullOrWhiteSpace(_relationshipTargetFieldKey)) throw new AnalyticsClientException(Text("Choose the destination field for the relationship.", "اختر حقل الوجهة للعلاقة."));
                var target = ResolveField(_relationshipTargetFieldKey);
                selections.Add(new(target.Reference, AnalyticsCalculation.None, Text("To", "إلى") + " " + target.Column.DisplayName));
            }
            else if (HasSplitField && !string.IsNullOrWhiteSpace(_splitFieldKey))
            {
                var split = ResolveField(_splitFieldKey);
                selections.Add(new(split.Reference, AnalyticsCalculation.None, Text("Breakdown", "التفصيل") + " " + split.Column.DisplayName));
            }
            var calculation = _calculation;
            // With no value field, the series counts rows, so its selection has a null field
            // reference.
            if (string.IsNullOrWhiteSpace(_valueFieldKey))
            {
                selections.Add(new(null, AnalyticsCalculation.Count, Text("Number of rows", "عدد الصفوف")));
            }
            else
            {
                var value = ResolveField(_valueFieldKey);
                if (UsesRelationshipFields && value.Column.FieldType != AnalyticsFieldType.Number && calculation is AnalyticsCalculation.Sum or AnalyticsCalculation.Average)
                {
                    throw new AnalyticsClientException(Text("Relationships need a numeric total or a count.", "تحتاج العلاقات إلى مجموع رقمي أو عدد."));
                }
                selections.Add(new(value.Reference, calculation, CalculationName(calculation) + " " + value.Column.DisplayName));
            }

            foreach (var measure in _additionalMeasures)
            {
                // Relationship charts keep only the single value series, so any additional
                // measures are skipped.
                if (UsesRelationshipFields) break;
                var measureCalculation = measure.Calculation;
                if (string.IsNullOrWhiteSpace(measure.FieldKey))
                {
                    selections.Add(new(null, AnalyticsCalculation.Count, string.IsNullOrWhiteSpace(measure.Name) ? Text("Number of rows", "عدد الصفوف") : measure.Name.Trim()));
                }
                else
                {
                    var value = ResolveField(measure.FieldKey);
                    selections.Add(new(value.Reference, measureCalculation, string.IsNullOrWhiteSpace(measure.Name) ? CalculationName(measureCalculation) + " " + value.Column.DisplayName : measure.Name.Trim()));
                }
                // The measure's own filters go onto the selection that was just appended for it.
                selections[^1] = selections[^1] with { Filters = BuildSeriesFilters(measure.Filters) };
            }

            // The primary series may take a custom name and always gets the primary filters. This
            // happens after the measures are added, so those names can still collide and be caught
            // below.
            var primaryIndex = PrimarySelectionIndex;
            selections[primaryIndex] = selections[primaryIndex] with
            {
                Name = string.IsNullOrWhiteSpace(_primarySeriesName) ? selections[primaryIndex].Name : _primarySeriesName.Trim(),
                Filters = BuildSeriesFilters(_primaryFilters)
            };
        }

        // Headings are compared without regard to case, so "Total" and "total" count as duplicates
        // and are rejected.
        if (selections.Select(selection => selection.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != selections.Count)
        {
            throw new AnalyticsClientException(Text("Use a different heading or name for each column and series.", "استخدم عنواناً أو اسماً مختلفاً لكل عمود وسلسلة."));
        }

        // Each filter's field key is resolved again here, so a filter on a field that is no longer
        // available throws "Choose a valid field.".
        var filters = _filters.Select(filter => new AnalyticsFilter(ResolveField(filter.FieldKey).Reference, filter.Operator, filter.Value, filter.Values)).ToList();
        // Each join's right table must still exist in the catalog. The limit is clamped between 1
        // and the catalog's MaximumRows, or 500 when no catalog is loaded, e.g. a limit of 0
        // becomes 1.
        return new AnalyticsQuery
        {
            Source = source,
            Joins = _joins.Select(join => new AnalyticsJoin(
                join.LeftAlias,
                join.LeftColumn,
                new AnalyticsQueryTable((FindTable(join.RightTableKey)?.Id) ?? throw new AnalyticsClientException(Text("Choose a table to join.", "اختر جدولاً للربط.")), join.Alias),
                join.RightColumn,
                join.Kind)).ToList(),
            Selections = selections,
            Filters = filters,
            Sorts = BuildSorts(selections),
            Limit = Math.Clamp(_resultLimit, 1, _catalog?.MaximumRows ?? 500)
        };
    }

    /// <summary>
    /// _sortBy picks a selection index: "Category" gives 0 and "Selection:3" gives 3. Anything
    /// else, or an index outside the list, gives no sort at all because ElementAtOrDefault returns
    /// null. The sort refers to the selection by its final name.
    /// </summary>
    List<AnalyticsSort> BuildSorts(IReadOnlyList<AnalyticsSelection> selections)
    {
        var selectionIndex = _sortBy switch
        {
            "Category" => 0,
            "PrimaryValue" => PrimarySelectionIndex,
            _ when _sortBy is not null && _sortBy.StartsWith("Selection:", StringComparison.Ordinal) &&
                   int.TryParse(_sortBy["Selection:".Length..], out var selectedIndex) => selectedIndex,
            _ => -1
        };
        return selections.ElementAtOrDefault(selectionIndex) is { } selection
            ? [new AnalyticsSort(selection.Name, _sortDescending)]
            : [];
    }

    async Task SaveChartAsync()
    {
        // Saving is ignored while another save, query or chart load is running, before any preview
        // exists, or when the title is blank.
        if (_savingChart || _runningQuery || _loadingChart || _previewQuery is null || string.IsNullOrWhiteSpace(_chartTitle)) return;
        _savingChart = true;
        _error = null;
        try
        {
            // The presentation is synchronized before the query is built because its series
            // indices and drilldown levels come from the same state. An exception from either step
            // lands in _error.
            SynchronizePresentation();
            var query = BuildQuery();
            var chartId = _selectedChartId;
            var request = new UpdateAnalyticsChartRequest(_chartTitle, null, _chartKind, query, _presentation);
            // The query runs once before saving so the result frame can be checked against the
            // chart kind and presentation. A failed check throws and nothing is saved.
            var frame = await AnalyticsClient.QueryAsync(query).ConfigureAwait(true);
            var validationError = Charts.AnalyticsChartDataValidation.Error(_chartKind, frame, _presentation, Charts.AnalyticsChartDataValidation.QueryValueStartIndex(query));
            if (validationError is not null)
            {
                throw new AnalyticsClientException(validationError);
            }
            // A null selected id means the chart is new and gets created; otherwise the existing
            // chart is updated.
            var saved = chartId is null
                ? await AnalyticsClient.CreateChartAsync(new CreateAnalyticsChartRequest(request.Name, request.NameAr, request.Kind, query, request.Presentation))
                : await AnalyticsClient.UpdateChartAsync(chartId.Value, request);
            // The preview state is replaced only after the save succeeds, and the chart list is
            // reloaded with the saved id.
            _previewQuery = query;
            _frame = frame;
            ResetPreviewDrill();
            await LoadChartListAsync(saved.Id).ConfigureAwait(true);
            ChartId = saved.Id;
            // ChartIdChanged fires before OnSaved, so a parent handling OnSaved sees the new id.
            await ChartIdChanged.InvokeAsync(saved.Id);
            await OnSaved.InvokeAsync();
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _savingChart = false; }
    }

    async Task DeleteChartAsync()
    {
        Guid? chartId = _selectedChartId;
        if (chartId is null) return;
        // The browser's confirm dialog returns false on cancel, which leaves everything untouched.
        // _savingChart is set only after confirmation.
        if (!await JS.InvokeAsync<bool>("confirm", Text("Delete chart '" + _chartTitle + "'?", "هل تريد حذف الرسم '" + _chartTitle + "'؟"))) return;
        _savingChart = true;
        _error = null;
        try
        {
            await AnalyticsClient.DeleteChartAsync(_selectedChartId.Value);
            // After deletion the editor is reset to a new chart before the list reloads, so no
            // state points at the deleted id.
            NewChart();
            await LoadChartListAsync().ConfigureAwait(true);
        }
        catch (Exception exception) { _error = exception.Message; }
        finally { _savingChart = false; }
    }

    /// <summary>
    /// Builds the same "alias|column" key that FieldOptions produces, giving an empty string when
    /// the selection or its field is null.
    /// </summary>
    static string SelectionFieldKey(AnalyticsSelection selection) => selection?.Field is null ? string.Empty : selection.Field.TableAlias + "|" + selection.Field.Column;
    static string FieldKey(AnalyticsFieldRef field) => field.TableAlias + "|" + field.Column;
    string CurrentCategoryLabel => AvailableFields.FirstOrDefault(field => field.Key == _categoryFieldKey)?.Label ?? Text("Choose a chart category first", "اختر فئة الرسم أولاً");

    /// <summary>
    /// Normalizes the presentation in place and throws when the drilldown settings are incomplete.
    /// </summary>
    void SynchronizePresentation()
    {
        // Only hex colours or "transparent" survive, up to 20. For example "#fff, red, #123456"
        // keeps "#fff" and "#123456".
        _presentation.Colors = _paletteText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Where(IsSafeColor).Take(20).ToList();
        _presentation.DecimalPlaces = Math.Clamp(_presentation.DecimalPlaces, 0, 8);
        _presentation.LineWidth = Math.Clamp(_presentation.LineWidth, 1, 8);
        _presentation.DonutInnerSize = Math.Clamp(_presentation.DonutInnerSize, 10, 90);
        // EnableDrilldown is always cleared here. Any drilldown mode other than None turns point
        // selection on instead.
        _presentation.EnableDrilldown = false;
        if (_presentation.Drilldown.Mode != AnalyticsDrilldownMode.None) _presentation.EnablePointSelection = true;
        // Levels are rebuilt from scratch on every call, so removed drill levels do not linger.
        _presentation.Drilldown.Levels = [];
        // In hierarchy mode the category becomes the first level, followed by each drill level
        // that has a field. Blank drill levels are skipped.
        if (_presentation.Drilldown.Mode == AnalyticsDrilldownMode.Hierarchy && !string.IsNullOrWhiteSpace(_categoryFieldKey))
        {
            if (_drillLevels.Count == 0) throw new AnalyticsClientException(Text("Add at least one next level to the drill hierarchy.", "أضف مستوى تالياً واحداً على الأقل إلى التسلسل الهرمي."));
            var category = ResolveField(_categoryFieldKey);
            _presentation.Drilldown.Levels.Add(new() { Field = category.Reference, Name = category.Column.DisplayName });
            foreach (var level in _drillLevels.Where(level => !string.IsNullOrWhiteSpace(level.FieldKey)))
            {
                var resolved = ResolveField(level.FieldKey);
                _presentation.Drilldown.Levels.Add(new() { Field = resolved.Reference, Name = resolved.Column.DisplayName });
            }
        }
        // The replacement filter field is set only in ReplaceChart mode. That mode then requires
        // both a replacement chart and a field.
        _presentation.Drilldown.ReplacementFilterField = _presentation.Drilldown.Mode == AnalyticsDrilldownMode.ReplaceChart
            ? _replacementFields.FirstOrDefault(field => field.Key == _replacementFieldKey)?.Field : null;
        if (_presentation.Drilldown.Mode == AnalyticsDrilldownMode.ReplaceChart && (_presentation.Drilldown.ReplacementChartId is null || _presentation.Drilldown.ReplacementFilterField is null))
        {
            throw new AnalyticsClientException(Text("Choose the replacement chart and the field it should filter.", "اختر الرسم البديل والحقل الذي يجب تصفيته."));
        }
        var primaryIndex = PrimarySelectionIndex;
        // An existing options entry for the primary index is reused so its other settings survive,
        // and only its name is replaced.
        var primarySeries = _presentation.Series.FirstOrDefault(series => series.SelectionIndex == primaryIndex) ?? new() { SelectionIndex = primaryIndex };
        primarySeries.Name = string.IsNullOrWhiteSpace(_primarySeriesName) ? null : _primarySeriesName.Trim();
        var series = new List<AnalyticsSeriesOptions> { primarySeries };
        // Additional measures are numbered from the slot after the primary selection, e.g. a
        // primary index of 1 gives 2, 3 and so on. Their y-axis is clamped to 0 or 1, and an
        // invalid colour becomes null.
        var additionalStart = primaryIndex + 1;
        series.AddRange(_additionalMeasures.Select((measure, index) => new AnalyticsSeriesOptions
        {
            SelectionIndex = additionalStart + index,
            Name = string.IsNullOrWhiteSpace(measure.Name) ? null : measure.Name.Trim(),
            Type = measure.SeriesType,
            YAxis = Math.Clamp(measure.YAxis, 0, 1),
            Color = IsSafeColor(measure.Color) ? measure.Color : null,
            ShowDataLabels = measure.ShowDataLabels
        }));
        _presentation.Series = series;
    }
    /// <summary>
    /// Accepts "#" followed by 3 to 8 hex digits, or "transparent" in any case. Null or blank input
    /// is rejected.
    /// </summary>
    static bool IsSafeColor(string? value) => !string.IsNullOrWhiteSpace(value) &&
        (System.Text.RegularExpressions.Regex.IsMatch(value, @"^#[0-9a-fA-F]{3,8}$") ||
         value.Equals("transparent", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Cycles through six colours, e.g. index 7 gives the second one.
    /// </summary>
    static string DefaultSeriesColor(int index) => (new[] { "#1984c5", "#22a7f0", "#63bff0", "#d7658b", "#e27c7c", "#6d4b4b" })[index % 6];

    /// <summary>
    /// Looks the key up in AvailableFields and throws when it is not there, e.g. after the join
    /// that supplied it was removed.
    /// </summary>
    ResolvedField ResolveField(string key)
    {
        var option = AvailableFields.FirstOrDefault(field => field.Key == key) ?? throw new AnalyticsClientException(Text("Choose a valid field.", "اختر حقلاً صحيحاً."));
        return new ResolvedField(new AnalyticsFieldRef(option.Alias, option.Column.Name), option.Table, option.Column);
    }

    IEnumerable<FieldOption> FieldOptions(string alias, AnalyticsTable table) => table.Columns.Select(column =>
        new FieldOption(alias + "|" + column.Name, alias, table.DisplayName + " · " + column.DisplayName, table, column));

    /// <summary>
    /// Yields the aliases a join at joinIndex may connect to, namely the source table and every
    /// earlier join whose table is still in the catalog.
    /// </summary>
    IEnumerable<TableAliasOption> TablesBefore(int joinIndex)
    {
        if (SourceTable is not null) yield return new TableAliasOption(_sourceAlias, SourceTable.DisplayName);
        for (var index = 0; index < joinIndex; index++)
        {
            var join = _joins[index];
            var table = FindTable(join.RightTableKey);
            if (table is not null) yield return new TableAliasOption(join.Alias, table.DisplayName);
        }
    }

    /// <summary>
    /// Alias matching ignores case, so "T1" finds the join aliased "t1". An unknown alias or a
    /// missing table gives null.
    /// </summary>
    AnalyticsTable? TableForAlias(string alias)
    {
        if (string.Equals(alias, _sourceAlias, StringComparison.OrdinalIgnoreCase)) return SourceTable;
        var join = _joins.FirstOrDefault(candidate => string.Equals(candidate.Alias, alias, StringComparison.OrdinalIgnoreCase));
        return join is null ? null : FindTable(join.RightTableKey);
    }

    /// <summary>
    /// Returns the lowest unused "t" + number, compared without regard to case; e.g. with t1 and t3
    /// taken, it returns t2.
    /// </summary>
    string NextJoinAlias()
    {
        var used = _joins.Select(join => join.Alias).Append(_sourceAlias).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var index = 1;
        while (used.Contains("t" + index)) index++;
        return "t" + index;
    }

    IEnumerable<AnalyticsColumn> ColumnsForAlias(string alias) => TableForAlias(alias)?.Columns ?? [];
    IEnumerable<AnalyticsColumn> ColumnsForTable(string tableKey) => FindTable(tableKey)?.Columns ?? [];

    /// <summary>
    /// Table keys match without regard to case, and a null catalog gives null.
    /// </summary>
    AnalyticsTable? FindTable(string key) => _catalog?.Tables.FirstOrDefault(table => table.Id.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    static bool SameTable(AnalyticsTableRef left, AnalyticsTableRef right) => left.Key.Equals(right.Key, StringComparison.OrdinalIgnoreCase);
    static bool IsTableKind(AnalyticsChartKind kind) => kind is AnalyticsChartKind.Table or AnalyticsChartKind.SummaryTable;
}
