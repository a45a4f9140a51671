/*
 * Works out, from the chosen chart kind and three legacy flags, which inputs, axes, legends,
 * labels and hints the chart editor shows. InputFamily sorts each AnalyticsChartKind into a
 * ChartInputFamily, and most other properties build on that family. Fields are tracked by
 * selection index: the category comes first, then an optional split field, then the value, and
 * series appearance entries use these indexes to find their fields. ConvertMetricToTotal drops the
 * category from a legacy metric, shifts every series index down by one and clears the cached
 * preview.
 */
using Microsoft.AspNetCore.Components;
using Cyrodor.Analytics.Contracts;
using System.Text.RegularExpressions;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace : ComponentBase
{
    /// <summary>
    /// Lets a metric-like chart keep its category input (see HasCategory). ConvertMetricToTotal
    /// clears it.
    /// </summary>
    private bool _legacyMetricCategory;
    /// <summary>
    /// Makes IsMetric true for any chart kind. It also picks the "overall" hint wording for gauges
    /// and bullets, and it removes the category unless _legacyMetricCategory is also set.
    /// </summary>
    private bool _legacyOverallMetric;
    /// <summary>
    /// Treats Force charts as the Relationship family instead of Force. They then get From/Link
    /// weight labels and a limit of one series.
    /// </summary>
    private bool _legacyForceRelationship;
    private AnalyticsCatalog? _catalog;
    /// <summary>
    /// ConvertMetricToTotal nulls this and _previewQuery, so a preview built under the old field
    /// layout is not shown again.
    /// </summary>
    private AnalyticsDataFrame? _frame;
    private AnalyticsQuery? _previewQuery;
    private PreviewState? _previewState;
    private string? _previewNotice;
    private Guid? _selectedChartId;
    private bool _loadingChart;
    private bool _savingChart;
    private bool _runningQuery;
    private bool _isAdvancedMode;
    private string? _error;
    private bool _sortDescending;

    /// <summary>
    /// The first matching arm wins, and Force is the only kind whose family depends on a flag. Any
    /// kind not listed throws an AnalyticsClientException. Every property that reads InputFamily
    /// throws in that case as well.
    /// </summary>
    private ChartInputFamily InputFamily => _chartKind switch
    {
        AnalyticsChartKind.Table => ChartInputFamily.Table,
        AnalyticsChartKind.GroupedTable => ChartInputFamily.GroupedTable,
        AnalyticsChartKind.Metric => ChartInputFamily.Metric,
        AnalyticsChartKind.Gauge => ChartInputFamily.Gauge,
        AnalyticsChartKind.Bullet => ChartInputFamily.Bullet,
        AnalyticsChartKind.Pie or AnalyticsChartKind.Donut or AnalyticsChartKind.StockAllocation or AnalyticsChartKind.Radial => ChartInputFamily.Circular,
        AnalyticsChartKind.Map or AnalyticsChartKind.Heatmap or AnalyticsChartKind.Choropleth or AnalyticsChartKind.AdvancedMap => ChartInputFamily.Map,
        AnalyticsChartKind.Chord => ChartInputFamily.Relationship,
        AnalyticsChartKind.Force => _legacyForceRelationship ? ChartInputFamily.Relationship : ChartInputFamily.Force,
        AnalyticsChartKind.Radar or AnalyticsChartKind.Polar or AnalyticsChartKind.Wind => ChartInputFamily.Polar,
        AnalyticsChartKind.Sparkline => ChartInputFamily.Sparkline,
        AnalyticsChartKind.Bubble => ChartInputFamily.Bubble,
        AnalyticsChartKind.Column or AnalyticsChartKind.Bar or AnalyticsChartKind.Line or AnalyticsChartKind.Area
            or AnalyticsChartKind.StackedBar or AnalyticsChartKind.ColumnMap or AnalyticsChartKind.Histogram or AnalyticsChartKind.TimeSeriesRange
            or AnalyticsChartKind.TimeSeries or AnalyticsChartKind.Spline or AnalyticsChartKind.StepLine or AnalyticsChartKind.StackedArea
            or AnalyticsChartKind.BoxWhisker or AnalyticsChartKind.Logarithmic => ChartInputFamily.Cartesian,
        _ => throw new AnalyticsClientException(Text("Choose a supported chart type.", "اختر نوع رسم مدعوماً."))
    };

    /// <summary>
    /// A chart counts as a metric either by family or through the legacy overall flag. Setting that
    /// flag turns a Column chart into a metric for every property below.
    /// </summary>
    private bool IsMetric => InputFamily == ChartInputFamily.Metric || _legacyOverallMetric;

    /// <summary>
    /// Example: a Metric chart has no category unless _legacyMetricCategory is set. A Table chart
    /// always has one.
    /// </summary>
    private bool HasCategory => !IsMetric || _legacyMetricCategory;

    private bool UsesRelationshipFields => InputFamily == ChartInputFamily.Relationship;

    /// <summary>
    /// Only these kinds accept a split field. It shifts the primary selection index only when a
    /// split key is actually chosen.
    /// </summary>
    private bool HasSplitField => _chartKind is AnalyticsChartKind.Column or AnalyticsChartKind.Bar or AnalyticsChartKind.Line
        or AnalyticsChartKind.Area or AnalyticsChartKind.Donut or AnalyticsChartKind.StackedBar or AnalyticsChartKind.ColumnMap
        or AnalyticsChartKind.Bubble or AnalyticsChartKind.Histogram or AnalyticsChartKind.StockAllocation or AnalyticsChartKind.TimeSeriesRange
        or AnalyticsChartKind.TimeSeries or AnalyticsChartKind.StepLine or AnalyticsChartKind.StackedArea or AnalyticsChartKind.BoxWhisker
        or AnalyticsChartKind.Logarithmic or AnalyticsChartKind.Wind or AnalyticsChartKind.Sparkline;

    /// <summary>
    /// The primary value's index is the number of fields selected before it. Examples: a Metric
    /// with no category gives 0. A Column with no split key gives 1. A Column with split "Region"
    /// gives 2. Relationship charts give 2 because they have both from and to fields.
    /// </summary>
    private int PrimarySelectionIndex => !HasCategory ? 0 : !UsesRelationshipFields && (!HasSplitField || string.IsNullOrWhiteSpace(_splitFieldKey)) ? 1 : 2;
    /// <summary>
    /// The guarded Bubble/Histogram/TimeSeriesRange arm is checked before Bullet. A Bullet kind can
    /// never match that guard, so it still gets 2.
    /// </summary>
    private int MaximumSeries => InputFamily switch
    {
        ChartInputFamily.Metric or ChartInputFamily.Circular or ChartInputFamily.Map or ChartInputFamily.Relationship => 1,
        _ when _chartKind is AnalyticsChartKind.Bubble or AnalyticsChartKind.Histogram or AnalyticsChartKind.TimeSeriesRange => 1,
        ChartInputFamily.Bullet => 2,
        _ => int.MaxValue
    };
    /// <summary>
    /// The count includes the primary measure. For a Bullet with no additional measures, 0 + 1 &lt;
    /// 2, so one target can be added. Once a target exists, 1 + 1 &lt; 2 is false and no more can
    /// be added.
    /// </summary>
    private bool CanAddSeries => !IsTableKind(_chartKind) && _additionalMeasures.Count + 1 < MaximumSeries;
    /// <summary>
    /// The pattern "is A or B or C or D" binds before the &amp;&amp;, so Wind is excluded even
    /// though it belongs to the Polar family.
    /// </summary>
    private bool HasAxes => _chartKind != AnalyticsChartKind.Wind && InputFamily is ChartInputFamily.Bullet or ChartInputFamily.Force or ChartInputFamily.Polar or ChartInputFamily.Cartesian;
    private bool HasCategoryAxis => HasAxes && _chartKind != AnalyticsChartKind.Histogram && InputFamily != ChartInputFamily.Bullet && InputFamily != ChartInputFamily.Force;
    /// <summary>
    /// Sparklines get a category scale without any axes. Polar charts never get one, even though
    /// they have a category axis.
    /// </summary>
    private bool HasCategoryScale => (HasCategoryAxis || InputFamily == ChartInputFamily.Sparkline) && InputFamily != ChartInputFamily.Polar;
    /// <summary>
    /// A series that was already moved to axis 1 keeps the secondary axis visible even after all
    /// additional measures are removed.
    /// </summary>
    private bool HasSecondaryAxis => InputFamily == ChartInputFamily.Cartesian && (_additionalMeasures.Count > 0 || _presentation.Series.Any(series => series.YAxis == 1));
    private bool CanChooseSeriesType => _chartKind is AnalyticsChartKind.ColumnMap or AnalyticsChartKind.TimeSeries or AnalyticsChartKind.StepLine;
    /// <summary>
    /// The &amp;&amp; binds tighter than ||. A metric-flagged chart therefore shows a legend only
    /// when it is a Gauge with at least one additional measure.
    /// </summary>
    private bool HasLegend => !IsTableKind(_chartKind) && (!IsMetric || InputFamily == ChartInputFamily.Gauge && _additionalMeasures.Count > 0)
        && InputFamily != ChartInputFamily.Relationship && InputFamily != ChartInputFamily.Sparkline && InputFamily != ChartInputFamily.Bullet;
    /// <summary>
    /// Point actions need a category to act on. Tables and metrics never offer them.
    /// </summary>
    private bool HasPointActions => HasCategory && !IsTableKind(_chartKind) && !IsMetric;
    private bool IsGraphical => !IsTableKind(_chartKind) && InputFamily != ChartInputFamily.Metric;
    private bool HasSharedTooltip => _chartKind != AnalyticsChartKind.Wind && InputFamily is ChartInputFamily.Polar or ChartInputFamily.Cartesian;
    private bool HasLineSettings => _chartKind is AnalyticsChartKind.Line or AnalyticsChartKind.Area or AnalyticsChartKind.ColumnMap or AnalyticsChartKind.Radar
        or AnalyticsChartKind.TimeSeriesRange or AnalyticsChartKind.TimeSeries or AnalyticsChartKind.Spline or AnalyticsChartKind.StepLine
        or AnalyticsChartKind.Polar or AnalyticsChartKind.StackedArea or AnalyticsChartKind.Logarithmic or AnalyticsChartKind.Sparkline;
    private bool HasAreaFill => _chartKind is AnalyticsChartKind.Area or AnalyticsChartKind.TimeSeries;
    private bool HasStacking => _chartKind is AnalyticsChartKind.Column or AnalyticsChartKind.Bar or AnalyticsChartKind.StackedBar or AnalyticsChartKind.Area;
    /// <summary>
    /// The &amp;&amp; applies after the Donut/StockAllocation pattern. The size setting therefore
    /// shows only when no split key is set.
    /// </summary>
    private bool HasDonutSize => _chartKind is AnalyticsChartKind.Donut or AnalyticsChartKind.StockAllocation && string.IsNullOrWhiteSpace(_splitFieldKey);
    private AnalyticsSeriesOptions PrimarySeriesAppearance
    {
        get
        {
            // Reading this getter can change state. If no series entry has the current primary
            // index, the getter adds one to _presentation.Series and returns that entry. Each
            // later read then finds the same entry.
            var appearance = _presentation.Series.FirstOrDefault(series => series.SelectionIndex == PrimarySelectionIndex);
            if (appearance is null)
            {
                appearance = new AnalyticsSeriesOptions { SelectionIndex = PrimarySelectionIndex };
                _presentation.Series.Add(appearance);
            }
            return appearance;
        }
    }
    /// <summary>
    /// Blank keys are filtered out before indexes are assigned. If the category key is blank, the
    /// value field becomes "Selection:0". The label falls back to the raw key when the field is not
    /// in AvailableFields.
    /// </summary>
    private IEnumerable<(string Value, string Label)> TableSortOptions =>
        new[] { _categoryFieldKey, _valueFieldKey }.Concat(_additionalMeasures.Select(column => column.FieldKey))
            .Where(key => !string.IsNullOrWhiteSpace(key)).Select((key, index) => ($"Selection:{index}", AvailableFields.FirstOrDefault(field => field.Key == key)?.Label ?? key!));
    /// <summary>
    /// Radar belongs to the Polar family. Its guarded arm must stay above the Polar arm, or the
    /// spokes label would win.
    /// </summary>
    private string CategoryInputLabel => InputFamily switch
    {
        ChartInputFamily.Table => Text("First column", "العمود الأول"),
        ChartInputFamily.GroupedTable => Text("Group rows by", "تجميع الصفوف حسب"),
        ChartInputFamily.Map => Text("Map region name", "اسم المنطقة على الخريطة"),
        ChartInputFamily.Relationship => Text("From", "من"),
        ChartInputFamily.Circular => Text("Slice labels", "تسميات الشرائح"),
        _ when _chartKind == AnalyticsChartKind.Radar => Text("Lines / categories", "الخطوط / الفئات"),
        ChartInputFamily.Polar => Text("Spokes / categories", "المحاور الشعاعية / الفئات"),
        ChartInputFamily.Sparkline => Text("Sequence field", "حقل التسلسل"),
        _ when _chartKind == AnalyticsChartKind.TimeSeriesRange => Text("Range field", "حقل النطاق"),
        _ => Text("Show along the chart", "اعرض على الرسم")
    };
    /// <summary>
    /// Table kinds are checked before the family switch, so every table column after the first
    /// reads "Next column".
    /// </summary>
    private string ValueInputLabel => IsTableKind(_chartKind) ? Text("Next column", "العمود التالي")
        : InputFamily switch
        {
            ChartInputFamily.Bullet => Text("Actual value", "القيمة الفعلية"),
            ChartInputFamily.Relationship => Text("Link weight", "وزن الرابط"),
            _ when _chartKind == AnalyticsChartKind.Bubble => Text("Bubble size", "حجم الفقاعة"),
            _ when _chartKind == AnalyticsChartKind.ColumnMap => Text("Column value", "قيمة الأعمدة"),
            _ => IsMetric ? Text("Value", "القيمة") : Text("Calculate", "الحساب")
        };
    /// <summary>
    /// Bullet charts use their one allowed additional series as the target.
    /// </summary>
    private string AdditionalSeriesLabel => InputFamily switch
    {
        ChartInputFamily.Bullet => Text("Target value", "القيمة المستهدفة"),
        _ when _chartKind == AnalyticsChartKind.ColumnMap => Text("Line series", "سلاسل الخطوط"),
        _ => Text("Additional series", "سلاسل إضافية")
    };
    /// <summary>
    /// Arms are tried in order, so each guarded Gauge/Bullet arm must stay above its unguarded one.
    /// The CanChooseSeriesType arm is reached only by TimeSeries and StepLine, because ColumnMap is
    /// caught two arms earlier.
    /// </summary>
    private string ChartInputHint => InputFamily switch
    {
        ChartInputFamily.Table => Text("Choose the columns to display. Values are not aggregated.", "اختر الأعمدة المعروضة. لا يتم تجميع القيم."),
        ChartInputFamily.GroupedTable => Text("The first field groups rows; the remaining fields are displayed inside each group.", "يجمع الحقل الأول الصفوف وتُعرض الحقول الأخرى داخل كل مجموعة."),
        ChartInputFamily.Metric => Text("One calculation over all matching rows, with no category grouping.", "حساب واحد لكل الصفوف المطابقة دون تجميع حسب الفئات."),
        ChartInputFamily.Gauge when _legacyOverallMetric => Text("A needle for each overall calculation on a fixed comparison scale. Choose the maximum below; no percentage or target is inferred.", "مؤشر لكل حساب إجمالي على مقياس مقارنة ثابت. حدد الحد الأقصى أدناه؛ لا تُفترض نسبة أو هدف تلقائياً."),
        ChartInputFamily.Gauge => Text("A needle for each category and calculation on the same fixed scale. Choose the maximum below; no percentage or total is inferred.", "مؤشر لكل فئة وحساب على نفس المقياس الثابت. حدد الحد الأقصى أدناه؛ لا تُحسب نسبة أو إجمالي تلقائياً."),
        ChartInputFamily.Bullet when _legacyOverallMetric => Text("Compare an overall actual calculation with an explicit target calculation. Set each calculation's conditions alongside its series.", "قارن حساب القيمة الفعلية الإجمالي بحساب هدف محدد. اضبط شروط كل حساب بجوار سلسلته."),
        ChartInputFamily.Bullet => Text("Compare an actual calculation with a target calculation for each category. Set each calculation's conditions alongside its series; targets are never invented.", "قارن حساب القيمة الفعلية بحساب الهدف لكل فئة. اضبط شروط كل حساب بجوار سلسلته؛ لا تُفترض الأهداف تلقائياً."),
        ChartInputFamily.Force => Text("Signed stacked bars compare positive and negative calculations. This is not a network diagram.", "أعمدة مكدسة بإشارات موجبة وسالبة للمقارنة. ليس مخطط شبكة."),
        ChartInputFamily.Circular => Text("One value per slice. Use one calculation; negative values are not valid slices.", "قيمة واحدة لكل شريحة. استخدم حساباً واحداً؛ القيم السالبة غير صالحة للشرائح."),
        ChartInputFamily.Map => Text("One value per region. Stored field values must match region names in the loaded map, not internal IDs.", "قيمة واحدة لكل منطقة. يجب أن تطابق القيم المخزنة أسماء المناطق في الخريطة، لا المعرّفات الداخلية."),
        ChartInputFamily.Relationship => Text("Choose source and destination fields and one non-negative weight or count for each link.", "اختر حقلي المصدر والوجهة ووزناً غير سالب أو عدداً لكل رابط."),
        ChartInputFamily.Polar when _chartKind == AnalyticsChartKind.Radar => Text("Each category is a line; the calculations become the spokes.", "كل فئة خط، والحسابات هي المحاور الشعاعية."),
        ChartInputFamily.Polar when _chartKind == AnalyticsChartKind.Wind => Text("Categories are positions around the rings; calculations set non-negative bubble sizes. An optional split creates separate series, and the summary compares their returned values.", "تحدد الفئات مواضع حول الحلقات والحسابات أحجام الفقاعات غير السالبة. ينشئ التفصيل الاختياري سلاسل منفصلة ويقارن الملخص قيمها الناتجة."),
        ChartInputFamily.Polar => Text("Compare values around the same spokes. All series use one shared scale.", "قارن القيم حول نفس المحاور الشعاعية. تستخدم جميع السلاسل مقياساً مشتركاً."),
        ChartInputFamily.Sparkline => Text("A table with a compact trend for each calculation. Sort the sequence before previewing.", "جدول باتجاه مختصر لكل حساب. رتّب التسلسل قبل المعاينة."),
        ChartInputFamily.Bubble => Text("Choose bubble labels and one non-negative size calculation. Add a split field to show named bubbles inside each category's cluster.", "اختر تسميات الفقاعات وحساباً واحداً غير سالب للحجم. أضف حقل تفصيل لعرض فقاعات مسماة داخل مجموعة كل فئة."),
        _ when _chartKind == AnalyticsChartKind.Histogram => Text("Choose categories, a time/step field and one calculation. Play, pause or scrub through the ranked bars, as in IView.", "اختر الفئات وحقل الزمن أو الخطوة وحساباً واحداً. شغّل سباق الأعمدة أو أوقفه أو انتقل بين خطواته كما في IView."),
        _ when _chartKind == AnalyticsChartKind.TimeSeriesRange => Text("A detail chart with an overview for selecting a range. Choose a date field to use the date/time scale.", "رسم تفصيلي مع نظرة عامة لتحديد نطاق. اختر حقل تاريخ لاستخدام المقياس الزمني."),
        _ when _chartKind == AnalyticsChartKind.Logarithmic => Text("All plotted values must be greater than zero for the logarithmic scale.", "يجب أن تكون جميع القيم أكبر من صفر للمقياس اللوغاريتمي."),
        _ when _chartKind == AnalyticsChartKind.ColumnMap => Text("Compare a column calculation with a line calculation. Choose both values and their conditions alongside each series.", "قارن حساب الأعمدة بحساب الخط. اختر القيمتين وشروطهما بجوار كل سلسلة."),
        _ when CanChooseSeriesType => Text("Configure calculations and each series type and axis alongside its calculation.", "اضبط الحسابات ونوع كل سلسلة ومحورها بجوار حسابها."),
        _ when _chartKind == AnalyticsChartKind.Spline => Text("Two calculations, a spline above columns, with sound playback.", "حسابان، منحنى فوق أعمدة، مع تشغيل صوتي."),
        _ => Text("Choose categories and one or more numeric calculations.", "اختر الفئات وحساباً رقمياً واحداً أو أكثر.")
    };

    /// <summary>
    /// Once the category is removed, each field after it moves up one place. Each series selection
    /// index is lowered by one and clamped at zero, so a value series at 1 becomes 0, which matches
    /// PrimarySelectionIndex for a metric without a category.
    /// </summary>
    private void ConvertMetricToTotal()
    {
        _legacyMetricCategory = false;
        foreach (var series in _presentation.Series) series.SelectionIndex = Math.Max(0, series.SelectionIndex - 1);
        // The cached frame, query and drill state were built with the category column. Clearing
        // them makes the next preview run against the new layout.
        _frame = null;
        _previewQuery = null;
        ResetPreviewDrill();
    }
}
