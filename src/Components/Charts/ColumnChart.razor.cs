/*
 * Forwards its frame, title and presentation to HighchartsChartRenderer and fixes the kind to
 * ColumnChart, so vertical columns are drawn there.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;
namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>Vertical column chart rendered through the Highcharts renderer.</summary>
public class ColumnChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Constant sequence numbers let Blazor's render-tree diff pair this renderer and its four
        // parameters on every render.
        builder.OpenComponent<HighchartsChartRenderer>(0);
        builder.AddComponentParameter(1, "Kind", AnalyticsChartKind.ColumnChart);
        builder.AddComponentParameter(2, "Frame", Frame);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Presentation", Presentation);
        builder.CloseComponent();
    }
}
