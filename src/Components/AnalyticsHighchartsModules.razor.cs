/*
 * Renders a fixed series of script tags that load chart module files and map data files from two
 * configurable base URLs. Each src is built by trimming trailing slashes from a base and adding a
 * path that starts with a slash, so ".../modules/" and ".../modules" give the same URL. The tags
 * come out in the order written, and newline markup nodes sit between them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrodor.Analytics.Blazor.Components;

public class AnalyticsHighchartsModules : ComponentBase
{
    /// <summary>
    /// Base for the six module scripts.
    /// </summary>
    [Parameter]
    public string ModulesBaseUrl { get; set; } = "https://code.highcharts.com/12.4.0/modules";

    /// <summary>
    /// Base for the three map data scripts.
    /// </summary>
    [Parameter]
    public string MapsBaseUrl { get; set; } = "https://code.highcharts.com/mapdata";

    /// <summary>
    /// Sequence numbers 0 to 25 must stay unique and fixed for each call, since render diffing
    /// matches nodes by them; a new tag needs its own numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "script");
        // A null ModulesBaseUrl throws here because TrimEnd is called on it.
        __builder.AddAttribute(1, "src", ModulesBaseUrl.TrimEnd('/') + "/heatmap.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(2, "\n");
        
        __builder.OpenElement(3, "script");
        __builder.AddAttribute(4, "src", ModulesBaseUrl.TrimEnd('/') + "/networkgraph.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\n");

        __builder.OpenElement(6, "script");
        __builder.AddAttribute(7, "src", ModulesBaseUrl.TrimEnd('/') + "/bullet.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\n");

        __builder.OpenElement(9, "script");
        __builder.AddAttribute(10, "src", ModulesBaseUrl.TrimEnd('/') + "/solid-gauge.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n");

        __builder.OpenElement(12, "script");
        __builder.AddAttribute(13, "src", ModulesBaseUrl.TrimEnd('/') + "/sonification.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n");

        __builder.OpenElement(15, "script");
        __builder.AddAttribute(16, "src", ModulesBaseUrl.TrimEnd('/') + "/accessibility.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n");

        __builder.OpenElement(18, "script");
        __builder.AddAttribute(19, "src", MapsBaseUrl.TrimEnd('/') + "/custom/world.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n");

        __builder.OpenElement(21, "script");
        __builder.AddAttribute(22, "src", MapsBaseUrl.TrimEnd('/') + "/countries/sa/sa-all.js");
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n");

        // The last tag has no newline after it.
        __builder.OpenElement(24, "script");
        __builder.AddAttribute(25, "src", MapsBaseUrl.TrimEnd('/') + "/countries/my/my-all.js");
        __builder.CloseElement();
    }
}
