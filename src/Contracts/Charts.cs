/*
 * Defines the data passed when listing, loading, creating and updating saved charts. Summaries,
 * definitions and requests are immutable records, while the option types are mutable classes with
 * setters. AnalyticsChartPresentation gathers a chart's look and nests axis, series,
 * reference-line and drilldown options, each initialised to a new object or an empty list. A
 * loaded definition may lack a presentation, while create and update requests always carry one.
 */
namespace Cyrodor.Analytics.Contracts;

public sealed record AnalyticsChartSummary(Guid Id, string Name, string? NameAr, AnalyticsChartKind Kind, DateTimeOffset UpdatedAt);

/// <summary>
/// Presentation is nullable here, unlike in the requests, so readers need a fallback when it is
/// null.
/// </summary>
public sealed record AnalyticsChartDefinition(Guid Id, string Name, string? NameAr, AnalyticsChartKind Kind, AnalyticsQuery Query, AnalyticsChartPresentation? Presentation);

public sealed record CreateAnalyticsChartRequest(string Name, string? NameAr, AnalyticsChartKind Kind, AnalyticsQuery Query, AnalyticsChartPresentation Presentation);

public sealed record UpdateAnalyticsChartRequest(string Name, string? NameAr, AnalyticsChartKind Kind, AnalyticsQuery Query, AnalyticsChartPresentation Presentation);

/// <summary>A clicked point: the shown label and the raw value to filter on.</summary>
public sealed record AnalyticsChartPointSelection(string Category, string FilterValue);

/// <summary>How a chart looks and what a click on it does.</summary>
public sealed class AnalyticsChartPresentation
{
    public string? Subtitle { get; set; }
    public string? BackgroundColor { get; set; }
    public List<string> Colors { get; set; } = [];
    public bool ShowLegend { get; set; } = true;
    public AnalyticsLegendPosition LegendPosition { get; set; } = AnalyticsLegendPosition.Bottom;
    public bool ShowDataLabels { get; set; }
    public bool ShowTooltip { get; set; } = true;
    public bool SharedTooltip { get; set; }
    public bool ShowExport { get; set; } = true;
    public bool Animate { get; set; } = true;
    public bool ShowMarkers { get; set; } = true;
    public bool EnablePointSelection { get; set; }
    public bool EnableDrilldown { get; set; }
    /// <summary>
    /// Starts as a new options object, so Mode and Levels can be read even while EnableDrilldown is
    /// false.
    /// </summary>
    public AnalyticsDrilldownOptions Drilldown { get; set; } = new();
    public bool EnableSonification { get; set; }
    public AnalyticsStackingMode Stacking { get; set; }
    /// <summary>0 to 8.</summary>
    public int DecimalPlaces { get; set; } = 2;
    public string? ValuePrefix { get; set; }
    public string? ValueSuffix { get; set; }
    /// <summary>1 to 8.</summary>
    public int LineWidth { get; set; } = 2;
    /// <summary>Percent of the radius, 10 to 90.</summary>
    public int DonutInnerSize { get; set; } = 50;
    public double? GaugeMinimum { get; set; }
    public double? GaugeMaximum { get; set; }
    public bool UseGradient { get; set; }
    public bool Compact { get; set; }
    public AnalyticsAxisOptions XAxis { get; set; } = new();
    /// <summary>
    /// The primary value axis differs from the X axis by starting with grid lines shown.
    /// </summary>
    public AnalyticsAxisOptions YAxis { get; set; } = new() { ShowGridLines = true };
    /// <summary>
    /// Starts with Opposite set; series options choose this axis by setting YAxis to 1.
    /// </summary>
    public AnalyticsAxisOptions SecondaryYAxis { get; set; } = new() { Opposite = true };
    public List<AnalyticsReferenceLine> ReferenceLines { get; set; } = [];
    /// <summary>
    /// Entries are tied to query selections through SelectionIndex, not through their position in
    /// this list.
    /// </summary>
    public List<AnalyticsSeriesOptions> Series { get; set; } = [];
}

public sealed class AnalyticsAxisOptions
{
    public string? Title { get; set; }
    public AnalyticsAxisScale Scale { get; set; }
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
    public bool Opposite { get; set; }
    public bool Reversed { get; set; }
    public bool ShowGridLines { get; set; }
    public string? LabelFormat { get; set; }
}

/// <summary>Appearance of the series drawn from the selection at <see cref="SelectionIndex"/>.</summary>
public sealed class AnalyticsSeriesOptions
{
    public int SelectionIndex { get; set; }
    public string? Name { get; set; }
    public AnalyticsSeriesType Type { get; set; }
    /// <summary>0 primary, 1 secondary.</summary>
    public int YAxis { get; set; }
    public string? Color { get; set; }
    public bool ShowDataLabels { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>A horizontal line at <see cref="Value"/> on the given value axis.</summary>
public sealed class AnalyticsReferenceLine
{
    public string Name { get; set; } = string.Empty;
    public double Value { get; set; }
    /// <summary>
    /// Defaults to 0, the number series options use for the primary axis.
    /// </summary>
    public int YAxis { get; set; }
    /// <summary>
    /// Starts with a fixed hex colour, so a new line has a colour before any is chosen.
    /// </summary>
    public string Color { get; set; } = "#d7658b";
}

public sealed class AnalyticsDrilldownOptions
{
    /// <summary>
    /// Defaults to None, the first member, so a new options object starts with no click action.
    /// </summary>
    public AnalyticsDrilldownMode Mode { get; set; }
    /// <summary>Hierarchy levels; the first is the chart's category.</summary>
    public List<AnalyticsDrilldownLevel> Levels { get; set; } = [];
    public Guid? ReplacementChartId { get; set; }
    /// <summary>The field of the replacement chart that takes the clicked value.</summary>
    public AnalyticsFieldRef? ReplacementFilterField { get; set; }
}

public sealed class AnalyticsDrilldownLevel
{
    /// <summary>
    /// Declared non-null but starts as null, so it must be assigned before the level is used.
    /// </summary>
    public AnalyticsFieldRef Field { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
}
