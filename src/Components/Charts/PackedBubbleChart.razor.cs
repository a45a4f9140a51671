/*
 * Delegates drawing to HighchartsChartRenderer, fixing the kind and forwarding the inherited
 * Frame, Title and Presentation.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;
namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>Packed bubble chart rendered through the Highcharts renderer.</summary>
public class PackedBubbleChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<HighchartsChartRenderer>(0);
        // PackedBubbleChart aliases PackedBubbles, so the renderer receives 11, shared with Bubble
        // and WordCloud.
        builder.AddComponentParameter(1, "Kind", AnalyticsChartKind.PackedBubbleChart);
        builder.AddComponentParameter(2, "Frame", Frame);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Presentation", Presentation);
        builder.CloseComponent();
    }
}
