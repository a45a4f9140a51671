/*
 * Passes the frame, title and presentation unchanged to HighchartsChartRenderer and fixes the kind
 * to AnimatedPieChart; all the drawing happens in that renderer.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;
namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>Animated pie chart rendered through the Highcharts renderer.</summary>
public class AnimatedPieChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The fixed sequence numbers 0 to 4 let Blazor's diff line up these parameters from one
        // render to the next.
        builder.OpenComponent<HighchartsChartRenderer>(0);
        builder.AddComponentParameter(1, "Kind", AnalyticsChartKind.AnimatedPieChart);
        builder.AddComponentParameter(2, "Frame", Frame);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Presentation", Presentation);
        builder.CloseComponent();
    }
}
