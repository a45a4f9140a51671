/*
 * Part of a Blazor analytics workspace that checks a chart's settings, renumbers series when the
 * breakdown field changes, and edits per-series filter conditions. ValidateChartInputs tests its
 * rules in a fixed order and throws an AnalyticsClientException, with English and Arabic text, at
 * the first one that fails. Stored filters become editable FilterEditor objects through
 * ToFilterEditors, and BuildSeriesFilters turns them back into AnalyticsFilter values. The field,
 * operator and value handlers keep each editor's Operator, Value and Values consistent.
 * SearchSeriesFilterValuesAsync fills the _seriesFilterLabels cache, and SeriesFilterSummary reads
 * that cache to show labels instead of raw values.
 */
using Microsoft.AspNetCore.Components;
using Cyrodor.Analytics.Blazor.Components.Charts;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace
{
    /// <summary>
    /// Moves the series numbering from the old start index to PrimarySelectionIndex. For example,
    /// if the old start is 1, PrimarySelectionIndex is 2 and the series are numbered 1, 2 and 3,
    /// then series 1 becomes 2 and the others shift by +1 to become 3 and 4.
    /// </summary>
    private void SplitFieldChanged()
    {
        // When the query gives no start index, the smallest SelectionIndex of at least 1 is used,
        // and 1 is used when no series qualifies. The result is then clamped to the range 1 to 2.
        int previousIndex = AnalyticsChartDataValidation.QueryValueStartIndex(_previewQuery)
            ?? _presentation.Series.Where(static series => series.SelectionIndex >= 1)
            .Select(static series => series.SelectionIndex).DefaultIfEmpty(1).Min();
        previousIndex = Math.Clamp(previousIndex, 1, 2);
        // If no series has the start index, a new default AnalyticsSeriesOptions takes its place
        // at the head of the list.
        var previous = _presentation.Series.FirstOrDefault(series => series.SelectionIndex == previousIndex)
            ?? new AnalyticsSeriesOptions();
        // Only series numbered above the start index are kept beside the first series. Any others
        // are not carried into the rebuilt list.
        List<AnalyticsSeriesOptions> secondary = [.. _presentation.Series.Where(series => series.SelectionIndex > previousIndex)];
        int shift = PrimarySelectionIndex - previousIndex;
        previous.SelectionIndex = PrimarySelectionIndex;
        foreach (AnalyticsSeriesOptions series in secondary) series.SelectionIndex += shift;
        _presentation.Series = [previous, .. secondary];
        // The cached frame and preview query were built under the old numbering, so they are
        // cleared together with the preview drill state.
        _frame = null;
        _previewQuery = null;
        ResetPreviewDrill();
    }

    /// <summary>
    /// Throws at the first rule that fails, so a settings problem is reported one at a time. Table
    /// kinds skip the calculation and series-count checks.
    /// </summary>
    private void ValidateChartInputs()
    {
        if (!IsTableKind(_chartKind) && (!AllowedCalculations.Contains(_calculation)
            || _additionalMeasures.Any(measure => !AllowedCalculationsFor(measure.FieldKey).Contains(measure.Calculation))))
            throw new AnalyticsClientException(Text("Choose a numeric calculation or a count for each series.",
                "اختر حساباً رقمياً أو عدداً لكل سلسلة."));
        // The main calculation counts as one series. For example, if MaximumSeries is 2 and there
        // are two additional measures, the total is 3 and this throws.
        if (!IsTableKind(_chartKind) && _additionalMeasures.Count + 1 > MaximumSeries)
            throw new AnalyticsClientException(Text(
                $"{ChartName(_chartKind)} uses {MaximumSeries} series. Remove the extra series explicitly.",
                $"يستخدم {ChartName(_chartKind)} عدد {MaximumSeries} من السلاسل. احذف السلاسل الإضافية صراحةً."));
        // These kinds need at least one additional measure. The next rule narrows Musical to
        // exactly one.
        if (_chartKind == AnalyticsChartKind.Musical
            || InputFamily == ChartInputFamily.Bullet
            || CanChooseSeriesType)
        {
            if (_additionalMeasures.Count == 0)
                throw new AnalyticsClientException(Text("Add the second calculation.", "أضف الحساب الثاني."));
        }
        if (_chartKind == AnalyticsChartKind.Musical && _additionalMeasures.Count != 1)
            throw new AnalyticsClientException(Text("Musical uses exactly two calculations, as in IView.",
                "يستخدم الرسم الموسيقي حسابين بالضبط كما في IView."));
        if (_chartKind == AnalyticsChartKind.BarRace && string.IsNullOrWhiteSpace(_splitFieldKey))
            throw new AnalyticsClientException(Text("Choose the time / step field for the bar race.",
                "اختر حقل الزمن أو الخطوة لسباق الأعمدة."));
        if (HasSplitField && !string.IsNullOrWhiteSpace(_splitFieldKey) && _splitFieldKey == _categoryFieldKey)
            throw new AnalyticsClientException(Text("Choose a different field for the breakdown.",
                "اختر حقلاً مختلفاً للتفصيل."));
        // Applies only when a split field gives the donut a second level. Only Sum and Count are
        // accepted in that case.
        if ((_chartKind is AnalyticsChartKind.Donut or AnalyticsChartKind.MultilevelDonut)
            && !string.IsNullOrWhiteSpace(_splitFieldKey)
            && _calculation is not (AnalyticsCalculation.Sum or AnalyticsCalculation.Count))
            throw new AnalyticsClientException(Text(
                "Two-level donuts need a sum or row count so the inner ring can total the slices correctly. Use one level for averages, distinct counts or minimum/maximum.",
                "تحتاج الحلقات ثنائية المستوى مجموعاً أو عدد صفوف لجمع الشرائح بشكل صحيح. استخدم مستوى واحداً للمتوسط أو العدد المميز أو الحد الأدنى والأقصى."));
        if (_chartKind == AnalyticsChartKind.NestedColumn
            && string.IsNullOrWhiteSpace(_valueFieldKey)
            && _additionalMeasures.Count == 0)
            throw new AnalyticsClientException(Text("Choose at least one column to display inside each group.",
                "اختر عموداً واحداً على الأقل لعرضه داخل كل مجموعة."));
        // A click-through mode other than None is rejected when the chart offers no point actions.
        if (!HasPointActions && _presentation.Drilldown.Mode != AnalyticsDrilldownMode.None)
            throw new AnalyticsClientException(Text("This chart has no selectable category. Clear its click action.",
                "هذا الرسم لا يحتوي فئة قابلة للاختيار. امسح إجراء النقر."));
        if (_chartKind == AnalyticsChartKind.Gauge)
        {
            // GaugeRangeError returns a message or null. A non-null message is thrown unchanged.
            string? range = AnalyticsChartDataValidation.GaugeRangeError(_presentation);
            if (range is not null) throw new AnalyticsClientException(range);
        }
        if (HasAxes)
        {
            if (!ValueScales.Contains(_presentation.YAxis.Scale)
                || (HasSecondaryAxis && !ValueScales.Contains(_presentation.SecondaryYAxis.Scale)))
                throw new AnalyticsClientException(Text("Value axes use linear or logarithmic scales.",
                    "تستخدم محاور القيم مقياساً خطياً أو لوغاريتمياً."));
        }
        if (HasCategoryScale && !CategoryScales.Contains(_presentation.XAxis.Scale))
            throw new AnalyticsClientException(Text("Choose category or date/time for the horizontal scale.",
                "اختر الفئات أو التاريخ للمقياس الأفقي."));
        // Because && binds tighter than ||, the primary and secondary axes are checked as two
        // separate groups. Each group fails only when both limits are set and the minimum is not
        // below the maximum, for example minimum 10 and maximum 10.
        if (HasAxes && _presentation.YAxis.Minimum is { } min && _presentation.YAxis.Maximum is { } max
            && min >= max
            || HasSecondaryAxis && _presentation.SecondaryYAxis.Minimum is { } secondaryMin
            && _presentation.SecondaryYAxis.Maximum is { } secondaryMax && secondaryMin >= secondaryMax)
            throw new AnalyticsClientException(Text("Axis maximum must be greater than its minimum.",
                "يجب أن يكون الحد الأقصى للمحور أكبر من الحد الأدنى."));
        // Bar races are exempt from this rule. Otherwise the category field must resolve to a
        // DateTime column when the horizontal scale is DateTime.
        if (HasCategoryScale && _presentation.XAxis.Scale == AnalyticsAxisScale.DateTime
            && _chartKind != AnalyticsChartKind.BarRace
            && !string.IsNullOrWhiteSpace(_categoryFieldKey)
            && ResolveField(_categoryFieldKey!).Column.FieldType != AnalyticsFieldType.DateTime)
            throw new AnalyticsClientException(Text("Choose a date field for the date/time axis.",
                "اختر حقل تاريخ للمحور الزمني."));
    }

    /// <summary>
    /// A field counts as a reference when its column has a ReferenceLabel. An unknown field key
    /// gives false.
    /// </summary>
    private bool IsReferenceFilter(FilterEditor filter)
        => AvailableFields.FirstOrDefault(field => field.Key == filter.FieldKey)?.Column.ReferenceLabel is not null;

    /// <summary>
    /// ChangeSeriesFilterField may choose In. For chart filters, a non-reference field is then
    /// reset to Equal, so only reference fields keep In.
    /// </summary>
    private void ChangeChartFilterField(FilterEditor filter, string key)
    {
        ChangeSeriesFilterField(filter, key);
        if (!IsReferenceFilter(filter)) filter.Operator = AnalyticsFilterOperator.Equal;
    }

    /// <summary>
    /// A null list gives an empty list. Each Values list is copied, so editing it does not change
    /// the source filter.
    /// </summary>
    private static List<FilterEditor> ToFilterEditors(List<AnalyticsFilter>? filters)
        => (filters ?? []).Select(filter => new FilterEditor
        {
            FieldKey = FieldKey(filter.Field),
            Operator = filter.Operator,
            Value = filter.Value,
            Values = filter.Values?.ToList()
        }).ToList();

    /// <summary>
    /// Returns null, not an empty list, when there are no editors.
    /// </summary>
    private List<AnalyticsFilter>? BuildSeriesFilters(IEnumerable<FilterEditor> filters)
    {
        if (!filters.Any()) return null;
        return filters.Select(filter =>
        {
            var resolved = ResolveField(filter.FieldKey);
            // In and NotIn need at least one entry in Values. IsEmpty and IsNotEmpty need no
            // value. Every other operator needs a Value that is not blank.
            bool missingValue = filter.Operator is AnalyticsFilterOperator.In or AnalyticsFilterOperator.NotIn
                ? filter.Values is not { Count: > 0 }
                : filter.Operator is not (AnalyticsFilterOperator.IsEmpty or AnalyticsFilterOperator.IsNotEmpty)
                    && string.IsNullOrWhiteSpace(filter.Value);
            if (missingValue) throw new AnalyticsClientException(Text(
                "Choose a value for the series condition on " + resolved.Column.DisplayName + ", or remove that condition.",
                "اختر قيمة لشرط السلسلة في " + resolved.Column.DisplayName + " أو احذف الشرط."));
            return new AnalyticsFilter(resolved.Reference, filter.Operator, filter.Value,
                filter.Values?.ToList());
        }).ToList();
    }

    /// <summary>
    /// Falls back to Text when the field key matches no available field.
    /// </summary>
    private AnalyticsFieldType SeriesFilterType(FilterEditor filter)
        => AvailableFields.FirstOrDefault(field => field.Key == filter.FieldKey)?.Column.FieldType
            ?? AnalyticsFieldType.Text;

    /// <summary>
    /// Reference fields are limited to equality, emptiness and membership operators, plus their
    /// current operator so it still shows. The second filter then allows Contains only on text
    /// fields, and ordering comparisons only on number or DateTime fields.
    /// </summary>
    private IEnumerable<AnalyticsFilterOperator> SeriesFilterOperators(FilterEditor filter)
        => FilterOperators.Where(op => !IsReferenceFilter(filter) || op == filter.Operator
                || op is AnalyticsFilterOperator.Equal or AnalyticsFilterOperator.NotEqual
                    or AnalyticsFilterOperator.IsEmpty or AnalyticsFilterOperator.IsNotEmpty
                    or AnalyticsFilterOperator.In or AnalyticsFilterOperator.NotIn)
            .Where(op => op switch
            {
                AnalyticsFilterOperator.Contains or AnalyticsFilterOperator.DoesNotContain =>
                        SeriesFilterType(filter) == AnalyticsFieldType.Text,
                AnalyticsFilterOperator.GreaterThan or AnalyticsFilterOperator.GreaterThanOrEqual
                    or AnalyticsFilterOperator.LessThan or AnalyticsFilterOperator.LessThanOrEqual =>
                        SeriesFilterType(filter) is AnalyticsFieldType.Number or AnalyticsFieldType.DateTime,
                _ => true
            });

    private void ChangeSeriesFilterField(FilterEditor filter, string key)
    {
        // The operator defaults to Equal for non-text fields that are not references, and to In
        // for the rest. The old value and values are cleared because they belonged to the previous
        // field.
        filter.FieldKey = key ?? string.Empty;
        filter.Operator = SeriesFilterType(filter) != AnalyticsFieldType.Text
            && AvailableFields.FirstOrDefault(field => field.Key == filter.FieldKey)?.Column.ReferenceLabel is null
            ? AnalyticsFilterOperator.Equal : AnalyticsFilterOperator.In;
        filter.Value = null;
        filter.Values = null;
    }

    private static void ChangeSeriesFilterOperator(FilterEditor filter, string? value)
    {
        // A string that does not parse as an operator leaves the editor unchanged.
        if (!Enum.TryParse(value, out AnalyticsFilterOperator operation)) return;
        if (operation is AnalyticsFilterOperator.In or AnalyticsFilterOperator.NotIn)
        {
            // When switching to a list operator, an existing Values list is kept. If there is
            // none, it is seeded from Value, or left empty when Value is blank.
            filter.Values ??= string.IsNullOrWhiteSpace(filter.Value) ? [] : [filter.Value];
        }
        else if (filter.Values is { Count: > 0 }) filter.Value = filter.Values.Count == 1 ? filter.Values[0] : null;
        if (operation is not (AnalyticsFilterOperator.In or AnalyticsFilterOperator.NotIn))
            filter.Values = null;
        filter.Operator = operation;
    }

    private static void SetSeriesFilterValue(FilterEditor filter, AnalyticsDashboardFilterSelection selection)
    {
        // A selection with several values turns Equal into In and NotEqual into NotIn, so the
        // chosen set is not lost.
        if (selection.Values is not null
            && filter.Operator is AnalyticsFilterOperator.Equal or AnalyticsFilterOperator.NotEqual)
            filter.Operator = filter.Operator == AnalyticsFilterOperator.Equal
                ? AnalyticsFilterOperator.In : AnalyticsFilterOperator.NotIn;
        filter.Value = selection.Value;
        filter.Values = selection.Values;
    }

    /// <summary>
    /// Builds a cross-mode value control with no targets for one editor. Because &amp;&amp; binds
    /// tighter than ||, list operators, or a reference field with Equal or NotEqual, get a
    /// SearchableList. Everything else gets a CheckboxList.
    /// </summary>
    private AnalyticsDashboardFilter SeriesFilterControl(FilterEditor filter) => new(filter.Id, Text("Value", "القيمة"),
        NameAr: null,
        Mode: AnalyticsDashboardFilterMode.Cross,
        MatchColumn: null,
        FieldType: SeriesFilterType(filter),
        Operator: filter.Operator,
        Targets: [],
        MatchTable: null,
        ControlKind: filter.Operator is AnalyticsFilterOperator.In or AnalyticsFilterOperator.NotIn
            || IsReferenceFilter(filter) && filter.Operator is AnalyticsFilterOperator.Equal or AnalyticsFilterOperator.NotEqual
                ? AnalyticsFilterControlKind.SearchableList : AnalyticsFilterControlKind.CheckboxList,
        Placement: AnalyticsFilterPlacement.Above);

    private string SeriesFilterSummary(FilterEditor filter)
    {
        string field = AvailableFields.FirstOrDefault(field => field.Key == filter.FieldKey)?.Column.DisplayName
            ?? Text("Choose a field", "اختر حقلاً");
        // Emptiness operators show no value. Cached labels replace raw values, and an uncached
        // "true" or "false" is shown as Yes or No. Trim then removes the trailing space left by an
        // empty value.
        string value = filter.Operator is AnalyticsFilterOperator.IsEmpty or AnalyticsFilterOperator.IsNotEmpty
            ? string.Empty
            : filter.Values is { Count: > 0 }
                ? string.Join(", ", filter.Values.Select(value => _seriesFilterLabels.GetValueOrDefault((filter.FieldKey, value), value)))
                : filter.Value is null ? Text("Choose a value", "اختر قيمة")
                    : _seriesFilterLabels.GetValueOrDefault((filter.FieldKey, filter.Value),
                        filter.Value == "true" ? Text("Yes", "نعم")
                        : filter.Value == "false" ? Text("No", "لا") : filter.Value);
        return $"{field} {FilterName(filter.Operator)} {value}".Trim();
    }

    /// <summary>
    /// Asks the server for one page of candidate values for the editor's field. The query uses the
    /// current source, joins and other filters.
    /// </summary>
    private async Task<AnalyticsFilterValuesPage> SearchSeriesFilterValuesAsync(FilterEditor filter, string? search,
        int skip, CancellationToken cancellation, List<string>? selectedValues = null)
    {
        var query = new AnalyticsQuery
        {
            Source = new AnalyticsQueryTable(SourceTable.Id, _sourceAlias),
            Joins = _joins.Select(join => new AnalyticsJoin(join.LeftAlias, join.LeftColumn,
                new AnalyticsQueryTable(FindTable(join.RightTableKey).Id, join.Alias),
                join.RightColumn, join.Kind)).ToList(),
            Filters = _filters.Where(item => item != filter).Select(item => new AnalyticsFilter(
                ResolveField(item.FieldKey).Reference, item.Operator, item.Value, item.Values)).ToList()
        };
        // Plain searches request 50 items. Requests that pass selectedValues ask for 100.
        var page = await AnalyticsClient.GetFilterValuesAsync(new AnalyticsFilterValuesRequest(query,
            ResolveField(filter.FieldKey).Reference, search, skip,
            PageSize: selectedValues is null ? 50 : 100) { SelectedValues = selectedValues }, cancellation);
        // Stores each label under its (field key, value) pair, replacing any earlier label, for
        // later use by SeriesFilterSummary.
        foreach (var value in page.Items) _seriesFilterLabels[(filter.FieldKey, value.Value)] = value.Label;
        return page;
    }
}
