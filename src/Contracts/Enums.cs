namespace Cyrodor.Analytics.Contracts;

// Several members go by more than one name: each meaning is declared once and its other names
// are aliases of it (`Alias = Member`), so every caller reaches the same value.

/// <summary>
/// The 34 kinds of the picker (numbered in its order), each on one line with its other names.
/// Within a line the picker name stands where Enum.ToString's binary search over the 117 names
/// lands, so ToString gives the picker name.
/// </summary>
public enum AnalyticsChartKind
{
    Table = 0, AiInsights = Table,
    Metric = KeyNumber, MetricComparison = KeyNumber, Card = KeyNumber, Kpi = KeyNumber, KeyNumber = 1, KeyMetric = KeyNumber, Number = KeyNumber, KpiGrid = KeyNumber,
    ColumnChart = Column, Column = 2,
    BarChart = Bar, Bar = 3,
    Line = 4, LineChart = Line,
    Area = 5, AreaChart = Area,
    PieChart = Pie, Funnel = Pie, Pie = 6, Pyramid = Pie,
    DonutChart = Donut, MultilevelDonut = Donut, Donut = 7, Sunburst = Donut,
    StackedColumn = StackedColumns, StackedBar = StackedColumns, StackedColumns = 8,
    ColumnMap = ColumnLine, ColumnLineChart = ColumnLine, ColumnLine = 9,
    Chord = Sankey, Relationship = Sankey, RiskHeatMap = Sankey, Sankey = 10, DependencyWheel = Sankey, ArcDiagram = Sankey, DependencyGraph = Sankey,
    PackedBubble = PackedBubbles, PackedBubbleChart = PackedBubbles, Bubble = PackedBubbles, BubbleChart = PackedBubbles, PackedBubbles = 11, WordCloud = PackedBubbles,
    GeoMap = WorldMap, WorldMap = 12, Map = WorldMap, BubbleMap = WorldMap,
    GeoHeatmapSaudiArabia = SaudiHeatmap, SaudiHeatmap = 13, Heatmap = SaudiHeatmap,
    GeoHeatmapMalaysia = MalaysiaHeatmap, Choropleth = MalaysiaHeatmap, MalaysiaHeatmap = 14,
    Histogram = BarRace, BarRaceChart = BarRace, Sequence = BarRace, BarRace = 15,
    SemiCircleDonut = HalfDonut, StockAllocation = HalfDonut, HalfDonut = 16, SemiCirclePieChart = HalfDonut,
    Radar = SpiderWeb, RadarChart = SpiderWeb, SpiderWeb = 17,
    TimeSeriesRange = MasterDetail, WaterfallChart = MasterDetail, MasterDetail = 18, Waterfall = MasterDetail,
    TimeSeries = Combo, RangeBarChart = Combo, Combo = 19,
    SummaryTable = GroupedTable, NestedColumn = GroupedTable, GroupedTable = 20,
    BulletChart = Bullet, Bullet = 21,
    Gauge = 22,
    ForceBars = 23, ForceDirected = ForceBars, Force = ForceBars, Scatter = ForceBars, NetworkGraph = ForceBars,
    Spline = Musical, MusicalScore = Musical, VarianceBarLineChart = Musical, Musical = 24,
    StepLine = DualAxes, StepChart = DualAxes, DualAxes = 25, DualAxesChart = DualAxes,
    Radial = AnimatedPie, AnimatedPieChart = AnimatedPie, AnimatedPie = 26, PolarPieChart = AnimatedPie,
    ParallelPolar = 27, Polar = ParallelPolar,
    LabeledLine = 28, LineWithLabels = LabeledLine, StackedArea = LabeledLine,
    ColumnWithLabels = LabeledColumns, LabeledColumns = 29, BoxWhisker = LabeledColumns, BoxPlotGroups = LabeledColumns, ViolinPlotGroups = LabeledColumns,
    Logarithmic = LogarithmicLine, Boxplot = LogarithmicLine, StreamGraph = LogarithmicLine, LogarithmicLine = 30,
    Wind = AdvancedPolar, AdvancedPolar = 31, AdvancedPolarChart = AdvancedPolar,
    Sparkline = 32,
    FolioMap = FolioWorldMap, FolioWorldMap = 33, AdvancedMap = FolioWorldMap
}

/// <summary>Equality is the default; In and NotIn take a list of values, the emptiness tests none.</summary>
public enum AnalyticsFilterOperator
{
    Equal, Equals = Equal,
    NotEqual, NotEquals = NotEqual,
    Contains,
    DoesNotContain,
    StartsWith,
    GreaterThan,
    GreaterThanOrEqual, GreaterThanOrEqualTo = GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual, LessThanOrEqualTo = LessThanOrEqual,
    IsEmpty, IsNull = IsEmpty, IsBlank = IsEmpty,
    IsNotEmpty, IsNotNull = IsNotEmpty, IsNotBlank = IsNotEmpty, IsPresent = IsNotEmpty,
    In, Any = In,
    NotIn, NotAny = NotIn
}

/// <summary>Integer and decimal columns are numbers, and dates are date/time values, for every caller.</summary>
public enum AnalyticsFieldType
{
    Text,
    Number, Integer = Number, Decimal = Number,
    DateTime, Date = DateTime,
    Boolean, Bool = Boolean,
    Reference,
    Binary,
    Unknown
}

/// <summary>None selects the raw value (a grouping or table column); Count with no field counts rows.</summary>
public enum AnalyticsCalculation
{
    None,
    Value,
    Count, RowCount = Count,
    DistinctCount,
    Sum,
    Average,
    Min,
    Max
}

/// <summary>How viewers set a dashboard filter; Automatic follows the field type.</summary>
public enum AnalyticsFilterControlKind
{
    Automatic, Auto = Automatic, YesNo = Automatic, None = Automatic,
    SearchableList, ValueList = SearchableList,
    SingleChoice, Select = SingleChoice, Dropdown = SingleChoice, Checkbox = SingleChoice,
    DateRange, Calendar = DateRange,
    NumberRange,
    SpecificCondition, Condition = SpecificCondition, Textbox = SpecificCondition, CheckboxList = SpecificCondition
}

/// <summary>Where a dashboard filter shows: Main always in the main row, More never, Automatic by discovery.</summary>
public enum AnalyticsFilterPlacement
{
    Automatic, Auto = Automatic, RibbonOrLayer = Automatic,
    Main, Pinned = Main,
    More,
    Inline,
    Above
}

/// <summary>AutoMatch reaches the matching field of every chart; Chart reaches the targets chosen per chart.</summary>
public enum AnalyticsDashboardFilterMode
{
    AutoMatch, Easy = AutoMatch, Standard = AutoMatch,
    Chart, Advanced = Chart, SingleChart = Chart,
    Cross
}

/// <summary>What a click on a chart point does.</summary>
public enum AnalyticsDrilldownMode
{
    None, Disabled = None,
    Filter, FilterDashboard = Filter, CrossFilter = Filter,
    Hierarchy, DrillPath = Hierarchy, NextHierarchyLevel = Hierarchy, Expand = Hierarchy,
    ReplaceChart, Replacement = ReplaceChart, ReplaceCategoryField = ReplaceChart
}

public enum AnalyticsAxisScale { Automatic, Linear, Logarithmic, DateTime, Category }

public enum AnalyticsStackingMode { None, Normal, Stack = Normal, Percent }

public enum AnalyticsSeriesType { Automatic, Column, Bar, Line, SmoothLine, Area, SmoothArea, Scatter }

public enum AnalyticsLegendPosition { Top, Bottom, Left, Right }

public enum AnalyticsJoinKind { Inner, Left }

public enum AnalyticsDashboardItemKind { Chart, Label, Divider }

public enum AnalyticsReferenceLabelKind { ReferenceTable, ValueList, Provider }
