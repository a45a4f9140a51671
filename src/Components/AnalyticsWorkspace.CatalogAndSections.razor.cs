/*
 * Backs the analytics workspace editor: it loads the catalog and saved charts, derives the table,
 * field and chart lists shown in the builder, renders the per-series filter editor, and handles
 * keyboard navigation between editor sections. LoadCatalogAsync fetches the catalog, makes its
 * first table the source, resets the builder through ResetBuilderForSource and then loads the
 * chart list. SavedChartChangedAsync loads one chart into the builder, reports the new id to the
 * parent and queries its data. These members share the component's fields, such as _catalog,
 * _frame and _previewQuery, and clearing _frame and _previewQuery is how earlier results are
 * dropped after an edit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;
using System.Globalization;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace
{
    /// <summary>
    /// Refetches the catalog and clears the cached series filter labels. A query is rerun only when
    /// a result frame already exists, so nothing is queried before a first preview.
    /// </summary>
    private async Task ReferenceLabelsChangedAsync()
    {
        _catalog = await AnalyticsClient.GetCatalogAsync();
        _seriesFilterLabels.Clear();
        // This counter is part of the key on each series filter value input, so bumping it makes
        // Blazor rebuild those inputs and resolve their labels again.
        _referenceLabelVersion++;
        if (_frame is not null) await RunQueryAsync();
    }
    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers. Numbers inside the loops repeat on
    /// each pass, and the per-row keys let the diff tell rows apart. The add and remove buttons
    /// change the passed list in place, so the caller's list is the state.
    /// </summary>
    private RenderFragment SeriesFilterEditor(List<FilterEditor> filters) => builder =>
    {
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "analytics-series-filters");
        // The panel starts expanded only when at least one condition exists.
        builder.AddAttribute(2, "open", filters.Count > 0);
        builder.OpenElement(3, "summary");
        builder.OpenElement(4, "span");
        builder.AddContent(5, Text("Filter this series", "تصفية هذه السلسلة"));
        builder.CloseElement();
        builder.OpenElement(6, "span"); builder.AddAttribute(7, "class", "analytics-series-filter-summary");
        // With no conditions the summary reads "All rows". Otherwise each condition's summary is
        // joined with " · ", for example two conditions give "A · B".
        builder.AddContent(8, filters.Count == 0 ? Text("All rows", "كل الصفوف") : string.Join(" · ", filters.Select(SeriesFilterSummary)));
        builder.CloseElement(); builder.CloseElement();
        builder.OpenElement(10, "p"); builder.AddAttribute(11, "class", "analytics-series-filter-help");
        builder.AddContent(12, Text("Only this series. Chart and dashboard filters still apply. All conditions must match.", "لهذه السلسلة فقط. تظل عوامل تصفية الرسم واللوحة مطبقة. يجب تحقق جميع الشروط."));
        builder.CloseElement();
        foreach (var filter in filters)
        {
            // Rows are keyed by the FilterEditor instance, so removing a middle condition keeps
            // the DOM and component state of the rows after it.
            builder.OpenElement(15, "div"); builder.AddAttribute(16, "class", "analytics-series-condition"); builder.SetKey(filter);
            builder.OpenElement(18, "label"); builder.OpenElement(19, "span"); builder.AddContent(20, Text("Field", "الحقل")); builder.CloseElement();
            builder.OpenElement(22, "select"); builder.AddAttribute(23, "class", "analytics-select"); builder.AddAttribute(24, "value", filter.FieldKey);
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ChangeSeriesFilterField(filter, args.Value?.ToString())));
            builder.OpenElement(27, "option"); builder.AddAttribute(28, "value", string.Empty); builder.AddContent(29, Text("Choose a field", "اختر حقلاً")); builder.CloseElement();
            // When the stored field key is no longer among AvailableFields, for example after its
            // join is removed, an extra option carries that key so the select still shows a value
            // and reads "Field unavailable" instead of the blank choice.
            if (!string.IsNullOrEmpty(filter.FieldKey) && !AvailableFields.Any(field => field.Key == filter.FieldKey))
            {
                builder.OpenElement(32, "option"); builder.AddAttribute(33, "value", filter.FieldKey);
                builder.AddContent(34, Text("Field unavailable — choose another", "الحقل غير متاح — اختر غيره")); builder.CloseElement();
            }
            foreach (var field in AvailableFields) { builder.OpenElement(36, "option"); builder.AddAttribute(37, "value", field.Key); builder.AddContent(38, field.Label); builder.CloseElement(); }
            builder.CloseElement(); builder.CloseElement();
            builder.OpenElement(40, "label"); builder.OpenElement(41, "span"); builder.AddContent(42, Text("Condition", "الشرط")); builder.CloseElement();
            builder.OpenElement(44, "select"); builder.AddAttribute(45, "class", "analytics-select"); builder.AddAttribute(46, "value", filter.Operator);
            builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ChangeSeriesFilterOperator(filter, args.Value?.ToString())));
            foreach (var op in SeriesFilterOperators(filter)) { builder.OpenElement(49, "option"); builder.AddAttribute(50, "value", op); builder.AddContent(51, FilterName(op)); builder.CloseElement(); }
            builder.CloseElement(); builder.CloseElement();
            // IsEmpty and IsNotEmpty take no value, so no input is rendered for them. The input's
            // key combines Id, FieldKey, Operator and _referenceLabelVersion, so changing any of
            // these replaces the component. ResolveSelectedLabels reuses the search call with an
            // empty search, skip 0 and the given values. The input stays disabled until a field is
            // chosen.
            if (filter.Operator is not (AnalyticsFilterOperator.IsEmpty or AnalyticsFilterOperator.IsNotEmpty))
            { builder.OpenElement(53, "div"); builder.AddAttribute(54, "class", "analytics-series-condition-value"); builder.OpenComponent<Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput>(55); builder.AddComponentParameter(56, nameof(Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput.Filter), SeriesFilterControl(filter)); builder.AddComponentParameter(57, nameof(Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput.Selection), new AnalyticsDashboardFilterSelection(filter.Value, filter.Values, null, null, null, false)); builder.AddComponentParameter(58, nameof(Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput.SelectionChanged), EventCallback.Factory.Create<AnalyticsDashboardFilterSelection>(this, selection => SetSeriesFilterValue(filter, selection))); builder.AddComponentParameter(59, nameof(Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput.SearchValues), new Func<string, int, CancellationToken, Task<AnalyticsFilterValuesPage>>((search, skip, cancellation) => SearchSeriesFilterValuesAsync(filter, search, skip, cancellation))); builder.AddComponentParameter(60, nameof(Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput.UseReferenceLabels), IsReferenceFilter(filter)); builder.AddComponentParameter(61, nameof(Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput.ResolveSelectedLabels), new Func<List<string>, CancellationToken, Task<AnalyticsFilterValuesPage>>((values, cancellation) => SearchSeriesFilterValuesAsync(filter, string.Empty, 0, cancellation, values))); builder.AddComponentParameter(62, nameof(Cyrodor.Analytics.Blazor.Components.Filters.AnalyticsDashboardFilterInput.Disabled), string.IsNullOrEmpty(filter.FieldKey)); builder.SetKey((filter.Id, filter.FieldKey, filter.Operator, _referenceLabelVersion)); builder.CloseComponent(); builder.CloseElement(); }
            builder.OpenElement(63, "button"); builder.AddAttribute(64, "type", "button"); builder.AddAttribute(65, "class", "analytics-icon-button");
            // Removal matches this row's FilterEditor instance in the list.
            builder.AddAttribute(66, "aria-label", Text("Remove series condition", "حذف شرط السلسلة")); builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => filters.Remove(filter))); builder.AddContent(68, "×"); builder.CloseElement();
            builder.CloseElement();
        }
        // Adding stops at 100 conditions per series.
        builder.OpenElement(69, "button"); builder.AddAttribute(70, "type", "button"); builder.AddAttribute(71, "class", "analytics-link-button"); builder.AddAttribute(72, "disabled", filters.Count >= 100);
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => filters.Add(new FilterEditor()))); builder.AddContent(74, "+ "); builder.AddContent(75, Text("Add condition", "أضف شرطاً")); builder.CloseElement();
        builder.CloseElement();
    };
    /// <summary>
    /// Arrow keys wrap around the sections. Under a right-to-left culture the step is -1, which
    /// swaps the arrows. Adding Length keeps the left operand of % non-negative, because C# % keeps
    /// the sign of the dividend. With four sections, index 3 and ArrowRight, left-to-right gives
    /// (3+1+4)%4 = 0 and right-to-left gives (3-1+4)%4 = 2.
    /// </summary>
    private async Task HandleSectionKeyDownAsync(KeyboardEventArgs args, string current)
    {
        var index = Array.IndexOf(EditorSections, current);
        var step = CultureInfo.CurrentCulture.TextInfo.IsRightToLeft ? -1 : 1;
        var targetIndex = args.Key switch
        {
            "ArrowRight" => (index + step + EditorSections.Length) % EditorSections.Length,
            "ArrowLeft" => (index - step + EditorSections.Length) % EditorSections.Length,
            "Home" => 0,
            "End" => EditorSections.Length - 1,
            _ => -1
        };
        // Other keys leave the active section unchanged.
        if (targetIndex < 0) return;
        _activeSection = EditorSections[targetIndex];
        // Focus moves only when the tab element for that section has been captured. The true
        // argument asks the browser not to scroll.
        if (_sectionTabs.TryGetValue(_activeSection, out var tab))
            await tab.FocusAsync(true);
    }
    /// <summary>
    /// Any section other than the first three gets the Interactions label.
    /// </summary>
    private string SectionName(string section) => section switch
    {
        "data" => Text("Data", "البيانات"),
        "chart" => Text("Chart", "الرسم"),
        "appearance" => Text("Appearance", "المظهر"),
        _ => Text("Interactions", "التفاعل")
    };
    private string SectionHint => _activeSection switch
    {
        "data" => Text("Start with one table. Add a connection only when you need another source.",
                       "ابدأ بجدول واحد وأضف رابطاً فقط عند الحاجة إلى مصدر آخر."),
        "chart" => Text("Preview your chart to check the fields and calculations.",
                        "عاين الرسم للتحقق من الحقول والحسابات."),
        "appearance" => Text("Fine-tune the look, then refresh the preview to check your changes.",
                             "اضبط المظهر ثم حدّث المعاينة للتحقق من التغييرات."),
        _ => Text("Test drill actions in the preview. Dashboard filters are tested in a dashboard.",
                  "اختبر إجراءات التعمق في المعاينة وعوامل تصفية اللوحة داخل لوحة المعلومات.")
    };
    /// <summary>
    /// Values that don't parse as a chart kind, or that aren't in SelectableChartKinds, are
    /// ignored.
    /// </summary>
    private void ChartKindChanged(ChangeEventArgs args)
    {
        if (Enum.TryParse<AnalyticsChartKind>(args.Value?.ToString(), out var kind)
            && SelectableChartKinds.Contains(kind))
            SelectChartKind(kind);
    }
    /// <summary>
    /// While a preview snapshot exists it wins over the live editor values, so the preview shows
    /// what was run and not later edits.
    /// </summary>
    private AnalyticsChartKind PreviewKind => _previewState?.Kind ?? _chartKind;
    private string PreviewTitle => _previewState?.Title ?? _chartTitle;
    private AnalyticsChartPresentation PreviewPresentation => _previewState?.Presentation ?? _presentation;
    /// <summary>
    /// Only "overall" and "category" are accepted. Anything else leaves the scope unchanged.
    /// </summary>
    private void MetricScopeSelected(ChangeEventArgs args)
    {
        var selected = args.Value?.ToString();
        if (selected != "overall" && selected != "category") return;
        _legacyOverallMetric = selected == "overall";
        MetricScopeChanged();
    }
    private void MetricScopeChanged()
    {
        // _legacyOverallMetric has already been updated here, so the index is 1 when overall is
        // selected and 0 otherwise. The first series using that index is moved to
        // PrimarySelectionIndex.
        var previousIndex = _legacyOverallMetric ? 1 : 0;
        var primarySeries = _presentation.Series.FirstOrDefault(series => series.SelectionIndex == previousIndex);
        if (primarySeries is not null) primarySeries.SelectionIndex = PrimarySelectionIndex;
        // Dropping the frame, the preview query and any drill state means no result from the
        // previous scope stays visible.
        _frame = null;
        _previewQuery = null;
        ResetPreviewDrill();
    }
    /// <summary>
    /// The selected chart is kept even when it fails the search, so the select does not lose its
    /// current value.
    /// </summary>
    private IEnumerable<AnalyticsChartSummary> FilteredCharts => _chartSummaries
        .Where(chart => chart.Id == _selectedChartId || MatchesChartSearch(chart));
    private bool MatchesChartSearch(AnalyticsChartSummary chart)
    {
        // A blank search matches every chart. Otherwise Name or NameAr must contain it, ignoring
        // case.
        return string.IsNullOrWhiteSpace(_chartSearch)
            || chart.Name.Contains(_chartSearch, StringComparison.OrdinalIgnoreCase)
            || (chart.NameAr?.Contains(_chartSearch, StringComparison.OrdinalIgnoreCase) ?? false);
    }
    /// <summary>
    /// Yields nothing while no catalog is loaded. A table matches on its display name or its key.
    /// </summary>
    private IEnumerable<AnalyticsTable> FilteredTables =>
        (_catalog?.Tables ?? []).Where(table => string.IsNullOrWhiteSpace(_tableSearch)
            || table.DisplayName.Contains(_tableSearch, StringComparison.OrdinalIgnoreCase)
            || table.Id.Key.Contains(_tableSearch, StringComparison.OrdinalIgnoreCase));
    private AnalyticsTable? SourceTable => FindTable(_sourceTableKey);
    /// <summary>
    /// Needs a source table. Advanced mode then always allows another join. Simple mode also needs
    /// no join waiting for a connection choice and at least one related table for the next join
    /// position.
    /// </summary>
    private bool CanAddJoin => SourceTable is not null
        && (_isAdvancedMode || (!_joins.Any(join => join.NeedsConnectionChoice) && RelatedTableOptions(_joins.Count).Count > 0));
    /// <summary>
    /// Rebuilt on every access: source fields under _sourceAlias come first, then each join's
    /// fields under that join's alias. Joins whose right table isn't in the catalog are skipped.
    /// Each series filter row reads this again while rendering.
    /// </summary>
    private List<FieldOption> AvailableFields
    {
        get
        {
            var fields = new List<FieldOption>();
            if (SourceTable is not null)
                fields.AddRange(FieldOptions(_sourceAlias, SourceTable));

            foreach (var join in _joins)
            {
                var table = FindTable(join.RightTableKey);
                if (table is not null)
                    fields.AddRange(FieldOptions(join.Alias, table));
            }

            return fields;
        }
    }
    private IEnumerable<AnalyticsCalculation> AllowedCalculations => AllowedCalculationsFor(_valueFieldKey);

    private async Task LoadCatalogAsync()
    {
        _loadingCatalog = true;
        _error = null;
        try
        {
            _catalog = await AnalyticsClient.GetCatalogAsync();
            // The first catalog table becomes the source. With no tables the key is empty and
            // SourceTable resolves to null.
            _sourceTableKey = _catalog.Tables.FirstOrDefault()?.Id.Key ?? string.Empty;
            ResetBuilderForSource();
            await LoadChartListAsync();
        }
        catch (Exception exc)
        {
            // On failure the catalog is cleared, so the page doesn't keep showing an older
            // catalog, and the exception message is shown.
            _catalog = null;
            _error = exc.Message;
        }
        finally
        {
            // Runs whether or not loading failed, so the loading flag never stays set.
            _loadingCatalog = false;
        }
    }

    private void SourceTableChanged(ChangeEventArgs eventArgs)
    {
        // Changing the source discards all joins, filters, measures and chart settings through the
        // reset below.
        _sourceTableKey = eventArgs.Value?.ToString() ?? string.Empty;
        ResetBuilderForSource();
    }

    private void SetMode(bool advanced)
    {
        _isAdvancedMode = advanced;
    }

    private void ResetBuilderForSource()
    {
        _legacyMetricCategory = false;
        _legacyOverallMetric = false;
        _legacyForceRelationship = false;
        _splitFieldKey = string.Empty;
        _categoryColumnName = string.Empty;
        _valueColumnName = string.Empty;
        _seriesFilterLabels.Clear();
        // The alias must be set before the category default below, because FieldOptions uses it to
        // build field keys.
        _sourceAlias = "t0";
        _joins.Clear();
        _filters.Clear();
        _primaryFilters.Clear();
        _primarySeriesName = string.Empty;
        _additionalMeasures.Clear();
        _drillLevels.Clear();
        _replacementFields.Clear();
        _replacementFieldKey = string.Empty;
        _frame = null;
        _previewQuery = null;
        ResetPreviewDrill();
        _relationshipTargetFieldKey = string.Empty;
        // The default category is the source table's first field, or empty when there is no source
        // table.
        _categoryFieldKey = SourceTable is null ? string.Empty : FieldOptions(_sourceAlias, SourceTable).FirstOrDefault()?.Key ?? string.Empty;
        _valueFieldKey = string.Empty;
        _calculation = AnalyticsCalculation.Count;
        _presentation = new AnalyticsChartPresentation();
        _paletteText = string.Empty;
        _sortBy = "None";
        _sortDescending = false;
        _resultLimit = 200;
    }

    private async Task LoadChartListAsync(Guid? selectedChartId = null)
    {
        // The list is replaced and not merged. With no selectedChartId the selection is cleared.
        var summaries = await AnalyticsClient.GetChartsAsync();
        _chartSummaries.Clear();
        _chartSummaries.AddRange(summaries);
        _selectedChartId = selectedChartId;
    }

    private async Task SavedChartChangedAsync(ChangeEventArgs eventArgs)
    {
        // Values that aren't GUIDs, such as the empty placeholder option, are ignored.
        if (!Guid.TryParse(eventArgs.Value?.ToString(), out var id)) return;
        _loadingChart = true;
        _error = null;
        try
        {
            var chart = await AnalyticsClient.GetChartAsync(id);
            // The chart fills the builder before the id is set and reported to the parent. If a
            // later step throws, the builder keeps the loaded chart and the error message is
            // shown.
            LoadChartIntoBuilder(chart);
            ChartId = id;
            await ChartIdChanged.InvokeAsync(id);
            await LoadReplacementFieldsAsync();
            // Runs the chart's saved query directly, so the frame matches the stored definition.
            _frame = await AnalyticsClient.QueryAsync(chart.Query);
        }
        catch (Exception exc)
        {
            _error = exc.Message;
        }
        finally
        {
            _loadingChart = false;
        }
    }
}
