/*
 * Shared by chart components that pass a data frame, title and presentation settings down to a
 * renderer, this code also validates those frames. The abstract base holds the shared parameters,
 * picks between a directly bound and a cascaded selection callback, and turns JSON cells into
 * display text or doubles. The static validator first finds where the numeric value columns start,
 * from a query-derived index when one is given or from the chart kind and column count otherwise.
 * It then checks series counts, row shapes, signs and logarithmic axes in a fixed order, returning
 * the first failure as English or Arabic text.
 */
using System.Globalization;
using Cyrodor.Analytics.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>
/// Shared parameters and value formatting helpers for the typed chart components.
/// </summary>
public abstract class AnalyticsChartComponentBase : ComponentBase
{
    /// <summary>
    /// EditorRequired only raises a build-time warning when the parameter is omitted, so Frame
    /// stays null at runtime until it is set. The label-aware DisplayValue overload reads
    /// Frame.Columns and needs a frame.
    /// </summary>
    [Parameter, EditorRequired] public AnalyticsDataFrame Frame { get; set; } = null!;
    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public AnalyticsChartPresentation Presentation { get; set; } = new();
    [Parameter] public EventCallback<AnalyticsChartPointSelection> PointSelected { get; set; }

    /// <summary>
    /// Supplied by an ancestor under this exact name; with no such ancestor it stays default and
    /// has no delegate.
    /// </summary>
    [CascadingParameter(Name = "AnalyticsPointSelected")]
    protected EventCallback<AnalyticsChartPointSelection> CascadedPointSelected { get; set; }

    /// <summary>
    /// Null when no ancestor cascades a value under this name; the validator methods treat a null
    /// index as "infer from kind and column count".
    /// </summary>
    [CascadingParameter(Name = "AnalyticsValueStartIndex")]
    protected int? QueryValueStartIndex { get; set; }
    /// <summary>
    /// A callback bound directly on the component wins; the cascaded one is used only when the
    /// direct one has no delegate.
    /// </summary>
    protected EventCallback<AnalyticsChartPointSelection> EffectivePointSelected =>
        PointSelected.HasDelegate ? PointSelected : CascadedPointSelected;

    /// <summary>
    /// Arms are tried top to bottom, so strings that parse as dates are shown as short dates before
    /// the plain string arm. Numbers go through FormatNumber (12500 becomes "12.5K"), booleans
    /// become Yes/No, and missing values become an em dash. Objects and arrays fall to their raw
    /// text.
    /// </summary>
    protected static string DisplayValue(JsonElement? value) => value switch
    {
        null => "—",
        { ValueKind: JsonValueKind.String } element when element.TryGetDateTime(out var date) => date.ToString("d", CultureInfo.CurrentCulture),
        { ValueKind: JsonValueKind.String } element => element.GetString() ?? "—",
        { ValueKind: JsonValueKind.Number } element when element.TryGetDouble(out var number) => FormatNumber(number),
        { ValueKind: JsonValueKind.True } => "Yes",
        { ValueKind: JsonValueKind.False } => "No",
        { ValueKind: JsonValueKind.Null } or { ValueKind: JsonValueKind.Undefined } => "—",
        var element => element.ToString()
    };

    /// <summary>
    /// The lookup key is the string content for JSON strings and the raw JSON text otherwise, so
    /// the number 2 is looked up as "2". An out-of-range columnIndex or an absent key falls back to
    /// the static overload.
    /// </summary>
    protected string DisplayValue(JsonElement? value, int columnIndex)
    {
        var code = value switch
        {
            null => null,
            { ValueKind: JsonValueKind.String } element => element.GetString(),
            { } element => element.GetRawText()
        };
        return code is not null
            && Frame.Columns.ElementAtOrDefault(columnIndex)?.ValueLabels is { } labels
            && labels.TryGetValue(code, out var label)
            ? label
            : DisplayValue(value);
    }

    /// <summary>
    /// Numeric cells are read directly. Anything else, such as the string "1,250.5", is parsed with
    /// NumberStyles.Any in the invariant culture, giving 1250.5. Null or unparseable values return
    /// 0 rather than failing.
    /// </summary>
    protected static double NumberValue(JsonElement? value)
    {
        if (value is { ValueKind: JsonValueKind.Number } element && element.TryGetDouble(out var number))
        {
            return number;
        }
        return double.TryParse(value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number)
            ? number
            : 0;
    }

    /// <summary>
    /// The suffix is chosen on the absolute value, so negatives scale the same way: -2500 gives
    /// "-2.5K", 1234567 gives "1.2M", and 999.456 gives "999.46". Interpolation also formats in the
    /// current culture.
    /// </summary>
    protected static string FormatNumber(double value)
    {
        var absolute = Math.Abs(value);
        return absolute switch
        {
            >= 1_000_000_000 => $"{value / 1_000_000_000:0.#}B",
            >= 1_000_000 => $"{value / 1_000_000:0.#}M",
            >= 1_000 => $"{value / 1_000:0.#}K",
            _ => value.ToString("0.##", CultureInfo.CurrentCulture)
        };
    }

}

/// <summary>
/// Columns before the value start index are categories and the rest are numeric series; every check
/// below works on that split.
/// </summary>
internal static class AnalyticsChartDataValidation
{
    /// <summary>
    /// Counts the leading selections that have no calculation, for example [None, None, Sum, None]
    /// gives 2 because TakeWhile stops at Sum. A null query gives null.
    /// </summary>
    internal static int? QueryValueStartIndex(AnalyticsQuery? query) => query is null
        ? null
        : query.Selections.TakeWhile(selection => selection.Calculation == AnalyticsCalculation.None).Count();

    /// <summary>
    /// Only Number, Gauge and BulletChart can qualify. With a query index they qualify exactly when
    /// it is 0. Without one, they qualify when the frame has a single column or some series is
    /// bound to selection 0.
    /// </summary>
    internal static bool IsOverallMetric(
        AnalyticsChartKind kind,
        AnalyticsDataFrame frame,
        AnalyticsChartPresentation presentation,
        int? queryValueStartIndex = null) =>
        kind is AnalyticsChartKind.Number or AnalyticsChartKind.Gauge or AnalyticsChartKind.BulletChart &&
        (queryValueStartIndex.HasValue ? queryValueStartIndex.Value == 0 : frame.Columns.Count == 1 || presentation.Series.Any(series => series.SelectionIndex == 0));

    /// <summary>
    /// A query index is clamped to 0..column count, so 5 on a 3-column frame becomes 3 and leaves
    /// zero series. Otherwise the start is 0 for overall metrics and single-column frames, 2 for
    /// RiskHeatMap and for a three-column NetworkGraph, and 1 for every other case.
    /// </summary>
    internal static int ValueStartIndex(
        AnalyticsChartKind kind,
        AnalyticsDataFrame frame,
        AnalyticsChartPresentation presentation,
        int? queryValueStartIndex = null) =>
        queryValueStartIndex.HasValue
            ? Math.Clamp(queryValueStartIndex.Value, 0, frame.Columns.Count)
            : IsOverallMetric(kind, frame, presentation) || frame.Columns.Count == 1
            ? 0
            : kind == AnalyticsChartKind.RiskHeatMap ? 2 : kind == AnalyticsChartKind.NetworkGraph && frame.Columns.Count == 3 ? 2 : 1;

    /// <summary>
    /// With a three-column NetworkGraph frame and no query index this is true. Legacy networks must
    /// be non-negative and skip the axis-scale check.
    /// </summary>
    internal static bool IsLegacyNetwork(
        AnalyticsChartKind kind,
        AnalyticsDataFrame frame,
        AnalyticsChartPresentation presentation,
        int? queryValueStartIndex = null) =>
        kind == AnalyticsChartKind.NetworkGraph
        && ValueStartIndex(kind, frame, presentation, queryValueStartIndex) == 2;

    /// <summary>
    /// A maximum of 100 with no minimum passes, because the minimum defaults to 0. A maximum of -5
    /// with no minimum fails, and so does a NaN minimum.
    /// </summary>
    internal static string? GaugeRangeError(AnalyticsChartPresentation presentation)
    {
        if (presentation.GaugeMaximum is not { } maximum || !double.IsFinite(maximum))
        {
            return Message("Set a gauge maximum to define an independent comparison scale.", "حدد الحد الأقصى للمقياس لإنشاء نطاق مقارنة مستقل.");
        }
        var minimum = presentation.GaugeMinimum ?? 0;
        return double.IsFinite(minimum) && minimum < maximum
            ? null
            : Message("Gauge maximum must be greater than its minimum (zero when left empty).", "يجب أن يكون الحد الأقصى للمقياس أكبر من الحد الأدنى (صفر إذا تُرك فارغاً).");
    }

    /// <summary>
    /// Returns a message in the UI language, or null when the frame fits the chart. Tables, AI
    /// insights, grouped tables and empty frames are never rejected, and checking stops at the first failure.
    /// </summary>
    internal static string? Error(
        AnalyticsChartKind kind,
        AnalyticsDataFrame frame,
        AnalyticsChartPresentation presentation,
        int? queryValueStartIndex = null)
    {
        if (kind == AnalyticsChartKind.Table || kind == AnalyticsChartKind.AiInsights || kind == AnalyticsChartKind.SummaryTable || frame.Rows.Count == 0)
        {
            return null;
        }
        // The gauge range is checked before any frame data, so a misconfigured gauge reports this
        // error first.
        if (kind == AnalyticsChartKind.Gauge && GaugeRangeError(presentation) is { } gaugeRangeError)
        {
            return gaugeRangeError;
        }

        var overallMetric = IsOverallMetric(kind, frame, presentation, queryValueStartIndex);
        var valueStart = ValueStartIndex(kind, frame, presentation, queryValueStartIndex);
        // For example, 4 columns with values starting at 1 give 3 series, which a PieChart then
        // rejects because it allows only one.
        var seriesCount = frame.Columns.Count - valueStart;
        // int.MaxValue means the kind has no upper limit.
        var maxSeries = kind switch
        {
            AnalyticsChartKind.Number or AnalyticsChartKind.Funnel or AnalyticsChartKind.WaterfallChart
                or AnalyticsChartKind.PieChart or AnalyticsChartKind.DonutChart
                or AnalyticsChartKind.SemiCirclePieChart or AnalyticsChartKind.PolarPieChart
                or AnalyticsChartKind.AnimatedPieChart or AnalyticsChartKind.RiskHeatMap
                or AnalyticsChartKind.WordCloud or AnalyticsChartKind.BarRaceChart
                or AnalyticsChartKind.PackedBubbleChart => 1,
            AnalyticsChartKind.BulletChart or AnalyticsChartKind.VarianceBarLineChart => 2,
            _ => int.MaxValue
        };
        // Zero series also fails here, for example when a query index is clamped to the column
        // count.
        if (seriesCount is < 1 || seriesCount > maxSeries)
        {
            return Message(
                $"This chart needs {(maxSeries == int.MaxValue ? "one or more" : maxSeries)} numeric series. Update its configuration.",
                $"يحتاج هذا الرسم {(maxSeries == int.MaxValue ? "سلسلة رقمية واحدة أو أكثر" : $"عدد {maxSeries} من السلاسل الرقمية")}. حدّث إعداداته.");
        }
        // The pattern binds before &&, so the check covers all five kinds. Together with the cap
        // of 2 above, BulletChart and VarianceBarLineChart need exactly two series.
        if (kind is AnalyticsChartKind.ColumnLineChart or AnalyticsChartKind.DualAxesChart
            or AnalyticsChartKind.VarianceBarLineChart or AnalyticsChartKind.BulletChart
            or AnalyticsChartKind.RangeBarChart && seriesCount < 2)
        {
            return Message("This chart needs two numeric series. Add the target or second series.", "يحتاج هذا الرسم سلسلتين رقميتين. أضف الهدف أو السلسلة الثانية.");
        }
        // An overall metric plots a single value, so more than one row means the data was grouped.
        if (overallMetric && frame.Rows.Count > 1)
        {
            return Message("Use one overall calculation for this chart, without category grouping.", "استخدم حساباً إجمالياً واحداً لهذا الرسم دون تجميع حسب الفئات.");
        }

        // Zero passes this rule; only strictly negative values are rejected below.
        var requiresNonNegative = kind is AnalyticsChartKind.PieChart or AnalyticsChartKind.DonutChart
            or AnalyticsChartKind.SemiCirclePieChart or AnalyticsChartKind.PolarPieChart
            or AnalyticsChartKind.AnimatedPieChart or AnalyticsChartKind.RiskHeatMap
            or AnalyticsChartKind.AdvancedPolarChart || IsLegacyNetwork(kind, frame, presentation, queryValueStartIndex);
        // Only these kinds get the logarithmic-scale check, and a NetworkGraph qualifies only when
        // it is not legacy.
        var checksAxisScale = kind is AnalyticsChartKind.ColumnChart or AnalyticsChartKind.BarChart
            or AnalyticsChartKind.LineChart or AnalyticsChartKind.AreaChart or AnalyticsChartKind.ColumnLineChart
            or AnalyticsChartKind.VarianceBarLineChart
            or AnalyticsChartKind.RangeBarChart or AnalyticsChartKind.StepChart or AnalyticsChartKind.BarRaceChart
            or AnalyticsChartKind.WaterfallChart or AnalyticsChartKind.DualAxesChart
            or AnalyticsChartKind.BulletChart or AnalyticsChartKind.BubbleChart
            or AnalyticsChartKind.BoxPlotGroups or AnalyticsChartKind.ViolinPlotGroups
            or AnalyticsChartKind.DependencyGraph or AnalyticsChartKind.BubbleMap
            or AnalyticsChartKind.StreamGraph or AnalyticsChartKind.AdvancedPolarChart
            || (kind == AnalyticsChartKind.NetworkGraph && !IsLegacyNetwork(kind, frame, presentation, queryValueStartIndex));
        foreach (var row in frame.Rows)
        {
            // A row of the wrong width ends validation, since its cells would no longer line up
            // with their series.
            if (row.Count != frame.Columns.Count)
            {
                return Message("Chart rows must match the selected columns.", "يجب أن تطابق صفوف الرسم الأعمدة المختارة.");
            }
            // Category columns before valueStart are not inspected and may hold any JSON.
            for (var index = valueStart; index < row.Count; index++)
            {
                var value = row[index];
                if (value is null || value is { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined })
                {
                    // Single-value kinds have nothing to show without their value, so a gap is
                    // fatal for them; other kinds skip the point.
                    if (kind is AnalyticsChartKind.Number or AnalyticsChartKind.BulletChart or AnalyticsChartKind.Gauge)
                    {
                        return Message("No calculated value is available. Adjust the chart filters or choose a calculation with data.", "لا توجد قيمة محسوبة. عدّل مرشحات الرسم أو اختر حساباً يحتوي على بيانات.");
                    }
                    continue;
                }
                // Seeded because && short-circuits, so the compiler cannot prove that TryParse
                // assigned it.
                var number = double.NaN;
                // Parsing goes through ToString, so the JSON string "12.5" is accepted. Booleans,
                // "1,200" (NumberStyles.Float rejects thousands separators) and non-finite results
                // fail.
                if (value is not { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } &&
                    (!double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                     !double.IsFinite(number)))
                {
                    return Message("Choose numeric calculations or counts for the chart values.", "اختر حسابات رقمية أو أعداداً لقيم الرسم.");
                }
                if (requiresNonNegative && number < 0)
                {
                    return Message("Slices, bubbles and relationship weights cannot have negative values.", "لا تقبل الشرائح والفقاعات وأوزان العلاقات قيماً سالبة.");
                }
                // These kinds always use the primary axis. Other kinds take the YAxis of the
                // series whose SelectionIndex equals this column index, or 0 when no series
                // matches.
                var yAxis = kind is AnalyticsChartKind.BubbleChart or AnalyticsChartKind.BoxPlotGroups
                    or AnalyticsChartKind.AdvancedPolarChart or AnalyticsChartKind.ViolinPlotGroups
                    || (kind == AnalyticsChartKind.NetworkGraph && !IsLegacyNetwork(kind, frame, presentation, queryValueStartIndex))
                    ? 0 : presentation.Series.FirstOrDefault(series => series.SelectionIndex == index)?.YAxis ?? 0;
                // Axis 1 reads SecondaryYAxis and any other value reads YAxis. StreamGraph needs
                // positive values whatever the scale, while other kinds reject 0 or negatives only
                // on a logarithmic axis.
                if (checksAxisScale && (kind == AnalyticsChartKind.StreamGraph || (yAxis == 1 ? presentation.SecondaryYAxis : presentation.YAxis).Scale == AnalyticsAxisScale.Logarithmic) && number <= 0)
                {
                    return Message("All plotted values must be greater than zero for a logarithmic scale.", "يجب أن تكون جميع القيم أكبر من صفر للمقياس اللوغاريتمي.");
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Every UI language other than Arabic gets the English text.
    /// </summary>
    private static string Message(string english, string arabic) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? arabic : english;
}
