/*
 * Forwards its shared chart parameters to HighchartsChartRenderer, fixing the kind to AreaChart so
 * the renderer picks the area drawing.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;
namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>Area chart rendered through the Highcharts renderer.</summary>
public class AreaChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers stay constant literals so render-tree diffing matches this
        // component's frames on each render.
        builder.OpenComponent<HighchartsChartRenderer>(0);
        builder.AddComponentParameter(1, "Kind", AnalyticsChartKind.AreaChart);
        builder.AddComponentParameter(2, "Frame", Frame);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Presentation", Presentation);
        builder.CloseComponent();
    }
}
