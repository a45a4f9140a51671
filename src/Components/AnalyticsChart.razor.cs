/*
 * Renders one analytics chart chosen by Kind, nested inside two named cascading values: a value
 * start index derived from Query, and the PointSelected callback. BuildRenderTree opens the outer
 * cascade. Its child content calls RenderPointSelectionScope, whose child content calls
 * RenderSelectedChart. ResolveChartType maps Kind to a component type on each render, and Frame,
 * Title and Presentation are passed to that component.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Blazor.Components.Charts;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components;

public class AnalyticsChart : AnalyticsChartComponentBase
{
    /// <summary>
    /// EditorRequired only drives tooling checks, so an unset Kind still renders with the enum's
    /// default value and goes through the same lookup.
    /// </summary>
    [Parameter, EditorRequired]
    public AnalyticsChartKind Kind { get; set; }

    [Parameter]
    public AnalyticsQuery? Query { get; set; }

    /// <summary>
    /// Sequence numbers 0 to 11 are fixed literals, unique across all three render methods, so the
    /// renderer can match frames between renders; keep them unique and constant when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<int?>>(0);
        // Descendants pick this up by name, so their cascading parameter must use exactly this
        // string.
        builder.AddComponentParameter(1, "Name", "AnalyticsValueStartIndex");
        // Recomputed from Query on every render, so a new Query reaches descendants with no stored
        // state.
        builder.AddComponentParameter(2, "Value", AnalyticsChartDataValidation.QueryValueStartIndex(Query));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderPointSelectionScope);
        builder.CloseComponent();
    }

    private void RenderPointSelectionScope(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<EventCallback<AnalyticsChartPointSelection>>>(4);
        builder.AddComponentParameter(5, "Name", "AnalyticsPointSelected");
        // Cascading the callback lets nested parts of a chart raise a selection without each chart
        // type forwarding it.
        builder.AddComponentParameter(6, "Value", PointSelected);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderSelectedChart);
        builder.CloseComponent();
    }

    private void RenderSelectedChart(RenderTreeBuilder builder)
    {
        // The type is only known at runtime, so every mapped chart must accept the Frame, Title
        // and Presentation parameters.
        builder.OpenComponent(8, ResolveChartType(Kind));
        builder.AddComponentParameter(9, "Frame", Frame);
        builder.AddComponentParameter(10, "Title", Title);
        builder.AddComponentParameter(11, "Presentation", Presentation);
        builder.CloseComponent();
    }

    /// <summary>
    /// Any value without an arm, such as an integer cast to the enum, throws during rendering, so
    /// each new kind needs an arm here.
    /// </summary>
    private static Type ResolveChartType(AnalyticsChartKind kind) => kind switch
    {
        AnalyticsChartKind.Table => typeof(TableChart),
        AnalyticsChartKind.KeyNumber => typeof(KeyNumberChart),
        AnalyticsChartKind.Column => typeof(ColumnChart),
        AnalyticsChartKind.Bar => typeof(BarChart),
        AnalyticsChartKind.Line => typeof(LineChart),
        AnalyticsChartKind.Area => typeof(AreaChart),
        AnalyticsChartKind.Pie => typeof(PieChart),
        AnalyticsChartKind.Donut => typeof(DonutChart),
        AnalyticsChartKind.StackedColumn => typeof(StackedColumnChart),
        AnalyticsChartKind.ColumnLine => typeof(ColumnLineChart),
        AnalyticsChartKind.Sankey => typeof(SankeyChart),
        AnalyticsChartKind.PackedBubble => typeof(PackedBubbleChart),
        AnalyticsChartKind.GeoMap => typeof(GeoMapChart),
        AnalyticsChartKind.GeoHeatmapSaudiArabia => typeof(GeoHeatmapSaudiArabiaChart),
        AnalyticsChartKind.GeoHeatmapMalaysia => typeof(GeoHeatmapMalaysiaChart),
        AnalyticsChartKind.BarRace => typeof(BarRaceChart),
        AnalyticsChartKind.SemiCircleDonut => typeof(SemiCircleDonutChart),
        AnalyticsChartKind.SpiderWeb => typeof(SpiderWebChart),
        AnalyticsChartKind.MasterDetail => typeof(MasterDetailChart),
        AnalyticsChartKind.Combo => typeof(ComboChart),
        AnalyticsChartKind.GroupedTable => typeof(GroupedTableChart),
        AnalyticsChartKind.Bullet => typeof(BulletChart),
        AnalyticsChartKind.Gauge => typeof(GaugeChart),
        AnalyticsChartKind.ForceDirected => typeof(ForceDirectedChart),
        AnalyticsChartKind.Musical => typeof(MusicalChart),
        AnalyticsChartKind.DualAxes => typeof(DualAxesChart),
        AnalyticsChartKind.AnimatedPie => typeof(AnimatedPieChart),
        AnalyticsChartKind.ParallelPolar => typeof(ParallelPolarChart),
        AnalyticsChartKind.LineWithLabels => typeof(LineWithLabelsChart),
        AnalyticsChartKind.ColumnWithLabels => typeof(ColumnWithLabelsChart),
        AnalyticsChartKind.LogarithmicLine => typeof(LogarithmicLineChart),
        AnalyticsChartKind.AdvancedPolar => typeof(AdvancedPolarChart),
        AnalyticsChartKind.Sparkline => typeof(SparklineChart),
        AnalyticsChartKind.FolioMap => typeof(FolioMapChart),
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), kind, "Unsupported analytics chart type.")
    };
}
