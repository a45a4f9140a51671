/*
 * Wraps HighchartsChartRenderer with the kind fixed to BulletChart and forwards the frame, title
 * and presentation unchanged for it to draw.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;
namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>Bullet chart rendered through the Highcharts renderer.</summary>
public class BulletChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The literal sequence numbers keep this component's render-tree frames stable, so diffing
        // can compare them between renders.
        builder.OpenComponent<HighchartsChartRenderer>(0);
        builder.AddComponentParameter(1, "Kind", AnalyticsChartKind.BulletChart);
        builder.AddComponentParameter(2, "Frame", Frame);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Presentation", Presentation);
        builder.CloseComponent();
    }
}
