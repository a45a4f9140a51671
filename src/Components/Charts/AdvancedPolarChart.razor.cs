/*
 * Draws nothing itself: it hands its Frame, Title and Presentation to HighchartsChartRenderer with
 * the kind fixed to AdvancedPolarChart, so the renderer chooses the drawing.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;
namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>Advanced polar chart rendered through the Highcharts renderer.</summary>
public class AdvancedPolarChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constant literals so Blazor's diffing can match this component
        // across renders.
        builder.OpenComponent<HighchartsChartRenderer>(0);
        builder.AddComponentParameter(1, "Kind", AnalyticsChartKind.AdvancedPolarChart);
        builder.AddComponentParameter(2, "Frame", Frame);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Presentation", Presentation);
        builder.CloseComponent();
    }
}
