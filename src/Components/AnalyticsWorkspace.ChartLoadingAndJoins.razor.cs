/*
 * Restores a saved chart definition into the builder's private editing fields, and keeps the chain
 * of table joins consistent while the user edits it. LoadChartIntoBuilder maps the saved source,
 * joins, filters, selections, presentation, drill levels, extra measures and sort into those
 * fields, using legacy flags to recognise older saved shapes. The join methods share the `_joins`
 * list: each join hangs off an alias that appears earlier in the chain, so removing one removes
 * everything after it. SuggestJoin and RefreshRelationshipStatus fill and re-check join columns
 * against catalog relationships. Edits that change the data shape clear `_frame` or
 * `_previewQuery` so rows from an earlier preview are not shown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace : ComponentBase
{
    void LoadChartIntoBuilder(AnalyticsChartDefinition chart)
    {
        ResetPreviewDrill();
        _selectedChartId  = chart.Id;
        _chartTitle       = chart.Name;
        _chartKind        = chart.Kind;
        _sourceTableKey   = chart.Query.Source.Table.Key;
        _sourceAlias      = chart.Query.Source.Alias;
        _joins.Clear();

        foreach (var join in chart.Query.Joins)
        {
            var editor = new JoinEditor
            {
                Alias       = join.RightTable.Alias,
                LeftAlias   = join.LeftTableAlias,
                LeftColumn  = join.LeftColumn,
                RightTableKey = join.RightTable.Table.Key,
                RightColumn = join.RightColumn,
                Kind        = join.Kind
            };
            _joins.Add(editor);
            // Each editor is added before its status is computed, and IsSuggested is recalculated
            // from the catalog rather than read from the saved chart.
            RefreshRelationshipStatus(editor);
        }
        // The builder opens in advanced mode if any restored join does not match a catalog
        // relationship column-for-column; a chart with no joins opens in simple mode.
        _isAdvancedMode = _joins.Any(static join => !join.IsSuggested);

        _filters.Clear();
        // Filter field keys are built as "alias|column", so alias "o" with column "Total" becomes
        // "o|Total"; saved value lists are copied into new lists, and null stays null.
        _filters.AddRange(chart.Query.Filters.Select(filter => new FilterEditor
        {
            FieldKey = $"{filter.Field.TableAlias}|{filter.Field.Column}",
            Operator = filter.Operator,
            Value    = filter.Value,
            Values   = filter.Values?.ToList()
        }));

        var selections = chart.Query.Selections;
        // LEGACY: Metric comparisons were previously aggregate rows grouped by their computed label.
        // They now use a first-class Category/Bar dimension with a separate summary value.
        // Show legacy rows honestly without recreating the broken single-row bar query.
        _legacyMetricCategory = chart.Kind == AnalyticsChartKind.MetricComparison &&
            selections.FirstOrDefault() is { Calculation: AnalyticsCalculation.None };
        // LEGACY: Before the first-class design, Card and Gauge were aggregate results grouped
        // by the measure expression. Represent that shape honestly while exposing the new
        // value-only design for edited or re-saved charts. Funnel and Pyramid charts saved with
        // overall totals have the same shape and reopen with that scope.
        _legacyOverallMetric = chart.Kind is AnalyticsChartKind.Card or AnalyticsChartKind.Gauge or AnalyticsChartKind.Funnel or AnalyticsChartKind.Pyramid &&
            selections.FirstOrDefault() is not { Calculation: AnalyticsCalculation.None };
        // A scatter saved with two grouping selections first is treated as the older relationship
        // layout.
        _legacyForceRelationship = chart.Kind == AnalyticsChartKind.Scatter &&
            selections.Take(2).Count(static selection => selection.Calculation == AnalyticsCalculation.None) == 2;
        // These fields are cleared before the kind-specific branches so that a field a branch does
        // not set cannot keep a value from the previously loaded chart; Sum is the default
        // calculation.
        _splitFieldKey = string.Empty;
        _categoryFieldKey = string.Empty;
        _relationshipTargetFieldKey = string.Empty;
        _valueFieldKey = string.Empty;
        _calculation = AnalyticsCalculation.Sum;
        _additionalMeasures.Clear();

        _presentation = chart.Presentation ?? new();
        _presentation.Drilldown ??= new();
        _paletteText = string.Join(", ", _presentation.Colors);
        _resultLimit = chart.Query.Limit;

        // For table kinds, the first two selections supply the category and value columns, and the
        // calculation is forced to Count whatever was saved.
        if (IsTableKind(chart.Kind))
        {
            _categoryColumnName = selections.ElementAtOrDefault(0)?.Name ?? string.Empty;
            _valueColumnName = selections.ElementAtOrDefault(1)?.Name ?? string.Empty;
            _categoryFieldKey = SelectionFieldKey(selections.ElementAtOrDefault(0));
            _valueFieldKey = SelectionFieldKey(selections.ElementAtOrDefault(1));
            _calculation = AnalyticsCalculation.Count;
        }
        else if (IsMetric && !_legacyMetricCategory)
        {
            // A metric holds its value in the first selection; when there is no selection, the key
            // comes from SelectionFieldKey(null) and the calculation stays Sum.
            _valueFieldKey = SelectionFieldKey(selections.ElementAtOrDefault(0)); _calculation = selections.ElementAtOrDefault(0)?.Calculation ?? AnalyticsCalculation.Sum;
        }
        else if (UsesRelationshipFields)
        { _categoryFieldKey = SelectionFieldKey(selections.ElementAtOrDefault(0)); _relationshipTargetFieldKey = selections.ElementAtOrDefault(1)?.Calculation == AnalyticsCalculation.None ? SelectionFieldKey(selections[1]) : string.Empty; _valueFieldKey = SelectionFieldKey(selections.ElementAtOrDefault(2)); _calculation = selections.ElementAtOrDefault(2)?.Calculation ?? AnalyticsCalculation.Sum; }
        else
        {
            _categoryFieldKey = SelectionFieldKey(selections.ElementAtOrDefault(0));
            // The second selection becomes the split field only when it is a grouping (no
            // calculation); otherwise it is left for the value.
            if (HasSplitField && selections.ElementAtOrDefault(1)?.Calculation == AnalyticsCalculation.None)
                _splitFieldKey = SelectionFieldKey(selections[1]);
            // The value and its calculation are read at PrimarySelectionIndex; an index past the
            // end yields a null selection and leaves the calculation as Sum.
            _valueFieldKey = SelectionFieldKey(selections.ElementAtOrDefault(PrimarySelectionIndex));
            _calculation = selections.ElementAtOrDefault(PrimarySelectionIndex)?.Calculation ?? AnalyticsCalculation.Sum;
        }

        // Table kinds have no primary series, so the series name ends up empty and no primary
        // filters are loaded.
        var primarySelection = IsTableKind(chart.Kind) ? null : selections.ElementAtOrDefault(PrimarySelectionIndex);
        var primaryIndex = PrimarySelectionIndex;
        // A presentation series entry whose SelectionIndex matches the primary index overrides the
        // selection's own name.
        _primarySeriesName = primarySelection is null
            ? string.Empty
            : _presentation.Series.FirstOrDefault(series => series.SelectionIndex == primaryIndex)?.Name ?? primarySelection.Name;
        _primaryFilters.Clear(); _primaryFilters.AddRange(ToFilterEditors(primarySelection?.Filters));
        _drillLevels.Clear();
        var levels = _presentation.Drilldown.Levels ?? [];
        var firstLevel = levels.FirstOrDefault();
        // The first saved drill level is dropped when it is the same field as the first selection,
        // because the category already serves as that level. With selections[0] at "o|Region" and
        // levels [o|Region, o|City], only o|City is added; with no levels, nothing is added.
        var categoryIsFirstLevel = firstLevel is not null && SelectionFieldKey(selections.FirstOrDefault()) == FieldKey(firstLevel.Field);
        foreach (var level in levels.Skip(categoryIsFirstLevel ? 1 : 0))
            _drillLevels.Add(new() { FieldKey = FieldKey(level.Field) });
        _replacementFieldKey = _presentation.Drilldown.ReplacementFilterField is null ? string.Empty : FieldKey(_presentation.Drilldown.ReplacementFilterField);
        // Extra measures are the selections after the primary one; for example, a primary index of
        // 1 with three selections makes index 2 an extra measure. Relationship charts start at
        // Count, so none of their selections are loaded here.
        var firstExtraSelection = UsesRelationshipFields ? selections.Count : PrimarySelectionIndex + 1;
        for (var index = firstExtraSelection; index < selections.Count; index++)
        {
            var selection = selections[index];
            // A selection with no matching series option falls back to a bar on axis 0 with the
            // default colour and no data labels.
            var option = _presentation.Series.FirstOrDefault(option => option.SelectionIndex == index);
            _additionalMeasures.Add(new()
            {
                FieldKey = SelectionFieldKey(selection),
                Calculation = selection.Calculation,
                Name = option?.Name ?? selection.Name,
                SeriesType = option?.Type ?? AnalyticsSeriesType.Bar,
                YAxis = option?.YAxis ?? 0,
                Color = option?.Color ?? "#22a7f0",
                ShowDataLabels = option?.ShowDataLabels ?? false,
                Filters = ToFilterEditors(selection.Filters)
            });
        }
        var sort = chart.Query.Sorts.FirstOrDefault();
        _sortDescending = sort?.Descending ?? false;
        // Only the first saved sort is used. Table kinds map it to "Selection:n", where n is the
        // case-insensitive name match and becomes -1 when no name matches. Other kinds compare it
        // with the first selection's name to choose "Category" or "PrimaryValue".
        _sortBy = sort is null ? "None" : IsTableKind(chart.Kind)
            ? $"Selection:{selections.FindIndex(selection => selection.Name.Equals(sort.SelectionName, StringComparison.OrdinalIgnoreCase))}"
            : sort.SelectionName.Equals(selections.FirstOrDefault()?.Name, StringComparison.OrdinalIgnoreCase) ? "Category" : "PrimaryValue";
        _previewQuery     = chart.Query;
    }

    void NewChart()
    {
        _activeSection     = "data";
        _chartSearch       = string.Empty;
        _selectedChartId   = null;
        // Both the internal selection and the bound ChartId parameter are cleared, so neither one
        // still points at the previous chart.
        ChartId            = null;
        _chartTitle        = Text("New analysis", "تحليل جديد");
        _chartKind         = AnalyticsChartKind.Bar;
        ResetBuilderForSource();
        // Started without awaiting; `default` is Guid.Empty, as the callback is EventCallback<Guid>.
        _ = ChartIdChanged.InvokeAsync(default);
    }

    /* ────────────────────────── joins ────────────────────── */

    void AddJoin()
    {
        // A catalog with at least one table is required, because the fallback right table below
        // uses First().
        if (_catalog is null || SourceTable is null || _catalog.Tables.Count == 0) return;

        var index = _joins.Count;
        // Related options are requested for the position the new join will take, which is the
        // current count.
        var defaultRelation = RelatedTableOptions(index).FirstOrDefault();
        // Simple mode adds nothing when no related table exists; advanced mode continues and takes
        // the first catalog table.
        if (!_isAdvancedMode && defaultRelation is null) return;

        var join = new JoinEditor
        {
            Alias       = NextJoinAlias(),
            // A related or advanced entry always starts from a visible existing table.
            LeftAlias   = _joins.Count == 0 ? _sourceAlias : _joins[^1].Alias,
            RightTableKey = defaultRelation?.Table.Id.Key ?? _catalog.Tables.First().Id.Key
        };
        _joins.Add(join);
        // In advanced mode the related option is applied directly. In simple mode it goes through
        // ChooseEasyTable, which may ask for a connection. Without any option, SuggestJoin guesses
        // the columns.
        if (defaultRelation is not null)
        {
            if (_isAdvancedMode) ApplyRelatedOption(join, defaultRelation);
            else ChooseEasyTable(index, join, defaultRelation.Table.Id.Key);
        }
        else SuggestJoin(join);
    }

    /// <summary>
    /// Removes the join at the index and every join after it; with four joins, index 1 leaves only
    /// the first join.
    /// </summary>
    void RemoveJoin(int index)
    {
        // A join's output columns can be used by every later step, so removing it
        // also removes that dependent chain before the builder can rebind filters.
        _joins.RemoveRange(index, _joins.Count - index);
        // Filters, the category, the value and the extra measures are then checked against the
        // reduced field list. The category falls back to the first available field, while the
        // value is simply cleared. Measures with a blank field are kept.
        _filters.RemoveAll(filter =>
            !AvailableFields.Any(field => field.Key == filter.FieldKey));

        if (!AvailableFields.Any(field => field.Key == _categoryFieldKey))
            _categoryFieldKey = AvailableFields.FirstOrDefault()?.Key ?? string.Empty;
        if (!AvailableFields.Any(field => field.Key == _valueFieldKey))
            _valueFieldKey = string.Empty;
        _additionalMeasures.RemoveAll(measure =>
            !string.IsNullOrWhiteSpace(measure.FieldKey) && AvailableFields.All(field => field.Key != measure.FieldKey));
        _frame = null;
    }

    /// <summary>
    /// A null choice falls back to the source alias, and the columns are re-suggested, which
    /// replaces any columns the user picked earlier.
    /// </summary>
    void LeftAliasChanged(JoinEditor join, string? value)
    {
        join.LeftAlias = value ?? _sourceAlias;
        SuggestJoin(join);
    }

    void RightTableChanged(JoinEditor join, string? value)
    {
        join.RightTableKey = value ?? string.Empty;
        SuggestJoin(join);
    }

    void EasyRightTableChanged(int joinIndex, JoinEditor join, string? value)
    {
        var tableKey = value ?? string.Empty;
        // Picking the same table again (ignoring case) returns early, which keeps any connection
        // already chosen.
        if (join.RightTableKey.Equals(tableKey, StringComparison.OrdinalIgnoreCase)) return;
        ChooseEasyTable(joinIndex, join, tableKey);
    }

    /// <summary>
    /// With no matching option, nothing changes and the preview is not invalidated. With exactly
    /// one, it is applied as is. With several, the first option's table and left alias are taken,
    /// the columns are left blank and NeedsConnectionChoice prompts the user.
    /// </summary>
    void ChooseEasyTable(int joinIndex, JoinEditor join, string tableKey)
    {
        var options = RelatedTableOptions(joinIndex)
            .Where(option => option.Table.Id.Key.Equals(tableKey, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (options.Count == 0) return;
        if (options.Count == 1) ApplyRelatedOption(join, options[0]);
        else
        {
            // Users never inspect lineage syntax. Choose the table first; only
            // then ask for the business connection when several are plausible.
            join.RightTableKey = options[0].Table.Id.Key;
            join.LeftAlias = options[0].LeftAlias;
            join.LeftColumn = join.RightColumn = string.Empty;
            join.IsSuggested = false; join.NeedsConnectionChoice = true;
        }
        // A newly selected edge invalidates rows from the previous step.
        InvalidateConnectionPreview();
    }

    void EasyConnectionChanged(int joinIndex, JoinEditor join, string key)
    {
        // An unknown key, or the connection already in use, returns early without clearing the
        // preview.
        var option = EasyConnectionOptions(joinIndex, join).FirstOrDefault(
            option => ConnectionKey(option) == key);
        if (option is null || MatchesConnection(join, option)) return;
        ApplyRelatedOption(join, option);
        InvalidateConnectionPreview();
    }

    void InvalidateConnectionPreview() { _frame = null; _previewQuery = null; ResetPreviewDrill(); }

    void LeftColumnChanged(JoinEditor join, string? value)
    {
        join.LeftColumn = value ?? string.Empty;
        RefreshRelationshipStatus(join);
    }

    void RightColumnChanged(JoinEditor join, string? value)
    {
        join.RightColumn = value ?? string.Empty;
        RefreshRelationshipStatus(join);
    }

    /// <summary>
    /// The columns come from the first catalog relationship between the two tables in either
    /// direction, oriented to the join. For example, a relationship from Orders.CustomerId to
    /// Customers.Id with Customers on the left gives LeftColumn Id and RightColumn CustomerId.
    /// </summary>
    void SuggestJoin(JoinEditor join)
    {
        join.NeedsConnectionChoice = false;
        var left = TableForAlias(join.LeftAlias);
        var right = FindTable(join.RightTableKey);
        if (left is null || right is null || _catalog is null)
        { join.LeftColumn = string.Empty; join.RightColumn = string.Empty; join.IsSuggested = false; return; }

        var relationship = _catalog.Relationships.FirstOrDefault(candidate =>
            (SameTable(candidate.FromTable, left.Id) && SameTable(candidate.ToTable, right.Id)) ||
            (SameTable(candidate.FromTable, right.Id) && SameTable(candidate.ToTable, left.Id)));
        if (relationship is not null)
        {
            var leftIsFrom = SameTable(relationship.FromTable, left.Id);
            join.LeftColumn = leftIsFrom ? relationship.FromColumn : relationship.ToColumn;
            join.RightColumn = leftIsFrom ? relationship.ToColumn : relationship.FromColumn;
            join.IsSuggested = true;
            return;
        }

        // Without a relationship, the first left column (in column order) that has a right column
        // with the same name (ignoring case) and the same FieldType is used. If there is none, the
        // tuple is default, both sides fall back to each table's first column, and the join is
        // marked as not suggested.
        var obviousMatch = left.Columns
            .Select(column => (Left: column, Right: right.Columns.FirstOrDefault(candidate =>
                candidate.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase) && candidate.FieldType == column.FieldType)))
            .FirstOrDefault(pair => pair.Right is not null);
        join.LeftColumn = obviousMatch.Left?.Name ?? left.Columns.FirstOrDefault()?.Name ?? string.Empty;
        join.RightColumn = obviousMatch.Right?.Name ?? right.Columns.FirstOrDefault()?.Name ?? string.Empty;
        join.IsSuggested = false;
    }

    /// <summary>
    /// NeedsConnectionChoice is cleared only once both columns are set. IsSuggested is true only
    /// when a catalog relationship matches these exact columns in either orientation, so any manual
    /// change of column away from it makes the join custom.
    /// </summary>
    void RefreshRelationshipStatus(JoinEditor join)
    {
        if (!string.IsNullOrEmpty(join.LeftColumn) && !string.IsNullOrEmpty(join.RightColumn))
            join.NeedsConnectionChoice = false;
        var left = TableForAlias(join.LeftAlias);
        var right = FindTable(join.RightTableKey);
        join.IsSuggested = left is not null && right is not null && _catalog is not null && _catalog.Relationships.Any(relationship =>
            (SameTable(relationship.FromTable, left.Id) && SameTable(relationship.ToTable, right.Id) &&
             relationship.FromColumn.Equals(join.LeftColumn, StringComparison.OrdinalIgnoreCase) &&
             relationship.ToColumn.Equals(join.RightColumn, StringComparison.OrdinalIgnoreCase)) ||
            (SameTable(relationship.FromTable, right.Id) && SameTable(relationship.ToTable, left.Id) &&
             relationship.FromColumn.Equals(join.RightColumn, StringComparison.OrdinalIgnoreCase) &&
             relationship.ToColumn.Equals(join.LeftColumn, StringComparison.OrdinalIgnoreCase)));
    }
}
