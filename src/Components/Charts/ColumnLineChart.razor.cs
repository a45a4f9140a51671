/*
 * Sends the frame, title and presentation it received on to HighchartsChartRenderer with the kind
 * fixed to ColumnLineChart; that renderer draws the combined chart.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;
namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>
/// Column and line chart rendered through the Highcharts renderer.
/// </summary>
public class ColumnLineChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are kept as fixed literals so Blazor's diffing recognises the same
        // renderer and parameters each render.
        builder.OpenComponent<HighchartsChartRenderer>(0);
        builder.AddComponentParameter(1, "Kind", AnalyticsChartKind.ColumnLineChart);
        builder.AddComponentParameter(2, "Frame", Frame);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Presentation", Presentation);
        builder.CloseComponent();
    }
}
