/*
 * Holds the editing state of the analytics workspace component and turns its enum choices into
 * display text. Fields hold the chart definition being edited: the source table and alias, joins,
 * filters, measures, drill levels, presentation, sorting and the row limit. A stack keeps earlier
 * preview states, with the latest on top. Static arrays list the choices offered in pickers. The
 * name helpers map each enum value to English or Arabic text through Text, which picks the
 * language from the current UI culture and falls back to the enum's own name for values they don't
 * list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Core.Drilldown;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace
{
    /// <summary>
    /// Component parameter; the default heading applies only when the parent passes no Title.
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "Analytics builder";

    /// <summary>
    /// The framework sets injected properties before the component's lifecycle methods run, so
    /// default! only silences the nullable warning and is never read as null.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IAnalyticsClient AnalyticsClient { get; set; } = default!;

    /// <summary>
    /// Element references keyed by string; an ElementReference only points at a live element after
    /// the component has rendered.
    /// </summary>
    private readonly Dictionary<string, ElementReference> _sectionTabs = [];
    /// <summary>
    /// Starts on "data", the first entry of EditorSections.
    /// </summary>
    private string _activeSection = "data";
    private string _splitFieldKey = string.Empty;
    private string _chartSearch = string.Empty;
    /// <summary>
    /// Stack order means Pop returns the most recently pushed preview state first.
    /// </summary>
    private readonly Stack<PreviewState> _previewHistory = [];
    private readonly List<AnalyticsChartSummary> _chartSummaries = [];
    /// <summary>
    /// The tuple key compares both Field and Value, so the same value under two different fields
    /// gets two separate label entries.
    /// </summary>
    private readonly Dictionary<(string Field, string Value), string> _seriesFilterLabels = [];
    /// <summary>
    /// True from construction, so the catalog counts as loading until code elsewhere clears the
    /// flag.
    /// </summary>
    private bool _loadingCatalog = true;
    private string _tableSearch = string.Empty;
    private string _sourceTableKey = string.Empty;
    /// <summary>
    /// Matches JoinEditor.LeftAlias's default of "t0", so a new join attaches to the source table
    /// unless its left alias is changed.
    /// </summary>
    private string _sourceAlias = "t0";
    private string _categoryFieldKey = string.Empty;
    private string _relationshipTargetFieldKey = string.Empty;
    private string _valueFieldKey = string.Empty;
    private string _categoryColumnName = string.Empty;
    private string _valueColumnName = string.Empty;
    private string _chartTitle = "New analysis";
    private AnalyticsChartKind _chartKind = AnalyticsChartKind.Column;
    private AnalyticsCalculation _calculation = AnalyticsCalculation.Count;
    private readonly List<JoinEditor> _joins = [];
    private readonly List<FilterEditor> _filters = [];
    /// <summary>
    /// Kept apart from _filters; the two lists are separate instances and editing one does not
    /// touch the other.
    /// </summary>
    private readonly List<FilterEditor> _primaryFilters = [];
    private string _primarySeriesName = string.Empty;
    private readonly List<MeasureEditor> _additionalMeasures = [];
    private readonly List<DrillLevelEditor> _drillLevels = [];
    private readonly List<ReplacementFieldOption> _replacementFields = [];
    private AnalyticsChartPresentation _presentation = new();
    private string _replacementFieldKey = string.Empty;
    private string _paletteText = string.Empty;
    private string _sortBy = "None";
    /// <summary>
    /// Starts at 200 rows; the field itself places no bound on the value.
    /// </summary>
    private int _resultLimit = 200;
    /// <summary>
    /// Category-axis picker offers only Automatic, Category and DateTime, while ValueScales offers
    /// Automatic, Linear and Logarithmic; AxisScales below lists every member.
    /// </summary>
    private static readonly AnalyticsAxisScale[] CategoryScales = [AnalyticsAxisScale.Automatic, AnalyticsAxisScale.Category, AnalyticsAxisScale.DateTime];
    private static readonly AnalyticsAxisScale[] ValueScales = [AnalyticsAxisScale.Automatic, AnalyticsAxisScale.Linear, AnalyticsAxisScale.Logarithmic];
    /// <summary>
    /// The Enum.GetValues arrays are built once per type and list each value once, in declaration order.
    /// </summary>
    private static readonly AnalyticsFilterOperator[] FilterOperators = Enum.GetValues<AnalyticsFilterOperator>().Distinct().ToArray();
    /// <summary>
    /// Distinct drops repeats that Enum.GetValues returns when two members share one underlying
    /// number, so each value appears once in the picker; the order otherwise follows
    /// Enum.GetValues.
    /// </summary>
    private static readonly AnalyticsLegendPosition[] LegendPositions = Enum.GetValues<AnalyticsLegendPosition>().Distinct().ToArray();
    private static readonly AnalyticsAxisScale[] AxisScales = Enum.GetValues<AnalyticsAxisScale>().Distinct().ToArray();
    private static readonly AnalyticsStackingMode[] StackingModes = Enum.GetValues<AnalyticsStackingMode>().Distinct().ToArray();
    private static readonly AnalyticsSeriesType[] SeriesTypes = Enum.GetValues<AnalyticsSeriesType>().Distinct().ToArray();
    private static readonly AnalyticsDrilldownMode[] DrilldownModes = Enum.GetValues<AnalyticsDrilldownMode>().Distinct().ToArray();
    /// <summary>
    /// Section keys in tab order; _activeSection starts on the first of them.
    /// </summary>
    private static readonly string[] EditorSections =
    [
        "data",
        "chart",
        "appearance",
        "interactions"
    ];

    /// <summary>
    /// Every chart kind is selectable; ChartIcon and ChartName supply a glyph and label for any of
    /// them, falling back for kinds they don't list.
    /// </summary>
    private static readonly AnalyticsChartKind[] SelectableChartKinds = Enum.GetValues<AnalyticsChartKind>().Distinct().ToArray();

    /// <summary>
    /// Record equality compares members with their default equality, so the List and presentation
    /// members match only when they are the same instances, not when their contents are equal.
    /// </summary>
    private sealed record PreviewState(AnalyticsQuery BaseQuery, AnalyticsQuery Query, AnalyticsChartKind Kind, string Title, AnalyticsChartPresentation Presentation, List<AnalyticsDrillPathEntry> Path);

    /// <summary>
    /// Alias is required and init-only, so it must be given when the editor is created and cannot
    /// change afterwards; the other members stay editable.
    /// </summary>
    private sealed class JoinEditor
    {
        public required string Alias { get; init; }
        public string LeftAlias { get; set; } = "t0";
        public string RightTableKey { get; set; } = string.Empty;
        public AnalyticsJoinKind Kind { get; set; }
        public string LeftColumn { get; set; } = string.Empty;
        public string RightColumn { get; set; } = string.Empty;
        /// <summary>
        /// IsSuggested and NeedsConnectionChoice start false and are only flags on the editor;
        /// nothing here reads them.
        /// </summary>
        public bool IsSuggested { get; set; }
        public bool NeedsConnectionChoice { get; set; }
    }

    private sealed class FilterEditor
    {
        /// <summary>
        /// Get-only and generated once per instance, so a filter keeps the same Id while its field,
        /// operator and values are edited.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string FieldKey { get; set; } = string.Empty;
        public AnalyticsFilterOperator Operator { get; set; }
        public string? Value { get; set; }
        /// <summary>
        /// Values is a nullable list kept beside the single nullable Value; both start null.
        /// </summary>
        public List<string>? Values { get; set; }
    }

    private sealed partial class MeasureEditor
    {
        public AnalyticsSeriesType SeriesType { get; set; }
        /// <summary>
        /// An int starting at 0 unless set.
        /// </summary>
        public int YAxis { get; set; }
        public bool ShowDataLabels { get; set; }
    }

    /// <summary>
    /// Static, so the glyphs don't depend on culture. Several kinds share a glyph: Table,
    /// StackedColumns and GroupedTable all give "▦", and the four map kinds give "⌖". Any kind not
    /// listed falls through to the column glyph "▥".
    /// </summary>
    private static string ChartIcon(AnalyticsChartKind kind) => kind switch
    {
        AnalyticsChartKind.Table => "▦",
        AnalyticsChartKind.KeyNumber => "42",
        AnalyticsChartKind.Column => "▥",
        AnalyticsChartKind.Bar => "▤",
        AnalyticsChartKind.Line => "⌁",
        AnalyticsChartKind.Area => "◿",
        AnalyticsChartKind.Pie => "◕",
        AnalyticsChartKind.Donut => "◉",
        AnalyticsChartKind.StackedColumns => "▦",
        AnalyticsChartKind.ColumnLine => "▥⌁",
        AnalyticsChartKind.Sankey => "⇢",
        AnalyticsChartKind.PackedBubbles => "◌",
        AnalyticsChartKind.WorldMap or AnalyticsChartKind.SaudiHeatmap or AnalyticsChartKind.MalaysiaHeatmap or AnalyticsChartKind.FolioWorldMap => "⌖",
        AnalyticsChartKind.BarRace => "↠",
        AnalyticsChartKind.HalfDonut => "◡",
        AnalyticsChartKind.SpiderWeb => "✳",
        AnalyticsChartKind.MasterDetail => "⌁▤",
        AnalyticsChartKind.Combo => "▥⌁",
        AnalyticsChartKind.GroupedTable => "▦",
        AnalyticsChartKind.Bullet => "▰",
        AnalyticsChartKind.Gauge => "◠",
        AnalyticsChartKind.ForceBars => "⌬",
        AnalyticsChartKind.Musical => "♫",
        AnalyticsChartKind.DualAxes => "↕",
        AnalyticsChartKind.AnimatedPie => "◔",
        AnalyticsChartKind.ParallelPolar => "✣",
        AnalyticsChartKind.LabeledLine => "⌁A",
        AnalyticsChartKind.LabeledColumns => "▥A",
        AnalyticsChartKind.LogarithmicLine => "log",
        AnalyticsChartKind.AdvancedPolar => "✥",
        AnalyticsChartKind.Sparkline => "⌁",
        _ => "▥"
    };

    /// <summary>
    /// Instance method, though it only calls the static Text; a kind without an arm shows its enum
    /// name, e.g. a new member Foo would display as "Foo" in both languages. The Arabic text for
    /// ForceBars keeps the word "Force" as it stands.
    /// </summary>
    private string ChartName(AnalyticsChartKind kind) => kind switch
    {
        AnalyticsChartKind.Table => Text("Table", "جدول"),
        AnalyticsChartKind.KeyNumber => Text("Key number", "رقم رئيسي"),
        AnalyticsChartKind.Column => Text("Columns", "أعمدة"),
        AnalyticsChartKind.Bar => Text("Bars", "أشرطة"),
        AnalyticsChartKind.Line => Text("Line", "خطي"),
        AnalyticsChartKind.Area => Text("Area", "مساحة"),
        AnalyticsChartKind.Pie => Text("Pie", "دائري"),
        AnalyticsChartKind.Donut => Text("Donut", "حلقي"),
        AnalyticsChartKind.StackedColumns => Text("Stacked columns", "أعمدة مكدسة"),
        AnalyticsChartKind.ColumnLine => Text("Column + line", "أعمدة وخط"),
        AnalyticsChartKind.Sankey => Text("Sankey", "سانكي"),
        AnalyticsChartKind.PackedBubbles => Text("Packed bubbles", "فقاعات مجمعة"),
        AnalyticsChartKind.WorldMap => Text("World map", "خريطة العالم"),
        AnalyticsChartKind.SaudiHeatmap => Text("Saudi heatmap", "خريطة حرارية للسعودية"),
        AnalyticsChartKind.MalaysiaHeatmap => Text("Malaysia heatmap", "خريطة حرارية لماليزيا"),
        AnalyticsChartKind.BarRace => Text("Bar race", "سباق الأشرطة"),
        AnalyticsChartKind.HalfDonut => Text("Half donut", "حلقة نصفية"),
        AnalyticsChartKind.SpiderWeb => Text("Spider web", "شبكة عنكبوتية"),
        AnalyticsChartKind.MasterDetail => Text("Master detail", "رئيسي وتفصيلي"),
        AnalyticsChartKind.Combo => Text("Combo", "مدمج"),
        AnalyticsChartKind.GroupedTable => Text("Table with row groups", "جدول بتجميع الصفوف"),
        AnalyticsChartKind.Bullet => Text("Bullet", "رصاصة"),
        AnalyticsChartKind.Gauge => Text("Gauge", "مقياس"),
        AnalyticsChartKind.ForceBars => Text("Force (signed bars)", "Force (أعمدة موجبة وسالبة)"),
        AnalyticsChartKind.Musical => Text("Musical", "موسيقي"),
        AnalyticsChartKind.DualAxes => Text("Dual axes", "محوران"),
        AnalyticsChartKind.AnimatedPie => Text("Animated pie", "دائري متحرك"),
        AnalyticsChartKind.ParallelPolar => Text("Parallel polar", "قطبي متوازي"),
        AnalyticsChartKind.LabeledLine => Text("Labeled line", "خط مع تسميات"),
        AnalyticsChartKind.LabeledColumns => Text("Labeled columns", "أعمدة مع تسميات"),
        AnalyticsChartKind.LogarithmicLine => Text("Log line", "خط لوغاريتمي"),
        AnalyticsChartKind.AdvancedPolar => Text("Advanced polar", "قطبي متقدم"),
        AnalyticsChartKind.Sparkline => Text("Sparkline", "خط مصغر"),
        AnalyticsChartKind.FolioWorldMap => Text("Folio map", "خريطة فوليو"),
        _ => kind.ToString()
    };

    /// <summary>
    /// Unlisted positions show their enum name unchanged.
    /// </summary>
    private string LegendPositionName(AnalyticsLegendPosition position) => position switch
    {
        AnalyticsLegendPosition.Top => Text("Top", "أعلى"),
        AnalyticsLegendPosition.Bottom => Text("Bottom", "أسفل"),
        AnalyticsLegendPosition.Left => Text("Left", "يسار"),
        AnalyticsLegendPosition.Right => Text("Right", "يمين"),
        _ => position.ToString()
    };

    /// <summary>
    /// Labels describe the click behaviour for each drilldown mode; an unlisted mode shows its enum
    /// name.
    /// </summary>
    private string DrilldownModeName(AnalyticsDrilldownMode mode) => mode switch
    {
        AnalyticsDrilldownMode.None => Text("No click action", "بدون إجراء عند النقر"),
        AnalyticsDrilldownMode.Filter => Text("Filter current dashboard", "تصفية لوحة المعلومات الحالية"),
        AnalyticsDrilldownMode.Hierarchy => Text("Drill through a hierarchy", "التعمق عبر تسلسل هرمي"),
        AnalyticsDrilldownMode.ReplaceChart => Text("Replace with another chart", "الاستبدال برسم آخر"),
        _ => mode.ToString()
    };

    /// <summary>
    /// Covers all five scales listed in CategoryScales and ValueScales.
    /// </summary>
    private string AxisScaleName(AnalyticsAxisScale scale) => scale switch
    {
        AnalyticsAxisScale.Automatic => Text("Automatic", "تلقائي"),
        AnalyticsAxisScale.Linear => Text("Linear", "خطي"),
        AnalyticsAxisScale.Logarithmic => Text("Logarithmic", "لوغاريتمي"),
        AnalyticsAxisScale.DateTime => Text("Date/time", "تاريخ ووقت"),
        AnalyticsAxisScale.Category => Text("Categories", "فئات"),
        _ => scale.ToString()
    };

    /// <summary>
    /// Percent shows "100%" in English and the same figure in Arabic-Indic digits.
    /// </summary>
    private string StackingName(AnalyticsStackingMode mode) => mode switch
    {
        AnalyticsStackingMode.None => Text("None", "بدون"),
        AnalyticsStackingMode.Normal => Text("Stack", "تكديس"),
        AnalyticsStackingMode.Percent => Text("100%", "١٠٠٪"),
        _ => mode.ToString()
    };

    /// <summary>
    /// Unlisted series types fall back to their enum name.
    /// </summary>
    private string SeriesTypeName(AnalyticsSeriesType type) => type switch
    {
        AnalyticsSeriesType.Automatic => Text("Automatic", "تلقائي"),
        AnalyticsSeriesType.Column => Text("Column", "أعمدة"),
        AnalyticsSeriesType.Bar => Text("Bar", "أشرطة"),
        AnalyticsSeriesType.Line => Text("Line", "خط"),
        AnalyticsSeriesType.SmoothLine => Text("Smooth line", "خط ناعم"),
        AnalyticsSeriesType.Area => Text("Area", "مساحة"),
        AnalyticsSeriesType.SmoothArea => Text("Smooth area", "مساحة ناعمة"),
        AnalyticsSeriesType.Scatter => Text("Scatter", "مبعثر"),
        _ => type.ToString()
    };

    /// <summary>
    /// Sum is labelled "Total", and Min and Max are labelled "Smallest" and "Largest".
    /// </summary>
    private string CalculationName(AnalyticsCalculation calculation) => calculation switch
    {
        AnalyticsCalculation.Value => Text("Value", "القيمة"),
        AnalyticsCalculation.Count => Text("Count", "العدد"),
        AnalyticsCalculation.DistinctCount => Text("Unique count", "العدد الفريد"),
        AnalyticsCalculation.Sum => Text("Total", "الإجمالي"),
        AnalyticsCalculation.Average => Text("Average", "المتوسط"),
        AnalyticsCalculation.Min => Text("Smallest", "الأصغر"),
        AnalyticsCalculation.Max => Text("Largest", "الأكبر"),
        _ => calculation.ToString()
    };

    /// <summary>
    /// In and NotIn are labelled "Is any of" and "Is none of"; unlisted operators show their enum
    /// name.
    /// </summary>
    private string FilterName(AnalyticsFilterOperator filterOperator) => filterOperator switch
    {
        AnalyticsFilterOperator.Equals => Text("Equals", "يساوي"),
        AnalyticsFilterOperator.NotEquals => Text("Does not equal", "لا يساوي"),
        AnalyticsFilterOperator.Contains => Text("Contains", "يحتوي على"),
        AnalyticsFilterOperator.StartsWith => Text("Starts with", "يبدأ بـ"),
        AnalyticsFilterOperator.GreaterThan => Text("Greater than", "أكبر من"),
        AnalyticsFilterOperator.GreaterThanOrEqual => Text("At least", "على الأقل"),
        AnalyticsFilterOperator.LessThan => Text("Less than", "أقل من"),
        AnalyticsFilterOperator.LessThanOrEqual => Text("At most", "على الأكثر"),
        AnalyticsFilterOperator.IsEmpty => Text("Is empty", "فارغ"),
        AnalyticsFilterOperator.IsNotEmpty => Text("Is not empty", "غير فارغ"),
        AnalyticsFilterOperator.In => Text("Is any of", "أي من"),
        AnalyticsFilterOperator.NotIn => Text("Is none of", "ليس أياً من"),
        _ => filterOperator.ToString()
    };

    /// <summary>
    /// Compares only the two-letter language code, so every Arabic culture such as ar-SA or ar-EG
    /// gets Arabic, while any other culture, including the invariant one whose code is "iv", gets
    /// English. The culture is read on every call, not cached.
    /// </summary>
    private static string Text(string english, string arabic) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? arabic : english;
    /// <summary>
    /// Even under an Arabic culture it returns name when nameAr is null, empty or whitespace, e.g.
    /// nameAr "  " yields name; under any other culture it always returns name.
    /// </summary>
    private static string LocalizedName(string name, string? nameAr) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" &&
        !string.IsNullOrWhiteSpace(nameAr) ? nameAr : name;
}
