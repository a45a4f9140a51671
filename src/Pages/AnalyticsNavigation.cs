/*
 * Renders the analytics section's navigation bar with links to the charts and dashboards pages.
 * Its text is in Arabic or English according to the current UI culture, and it uses right-to-left
 * layout for Arabic. The ActiveArea parameter chooses which link is highlighted and announced as
 * the current page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrodor.Analytics.Blazor.Pages;

public class AnalyticsNavigation : ComponentBase
{
    private const string ChartsIcon =
        "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 4v16h16M8 16v-5m5 5V6m5 10v-8\"></path></svg>\n            ";

    private const string DashboardsIcon =
        "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\">" +
        "<rect x=\"4\" y=\"4\" width=\"7\" height=\"7\" rx=\"1\"></rect>" +
        "<rect x=\"14\" y=\"4\" width=\"6\" height=\"11\" rx=\"1\"></rect>" +
        "<rect x=\"4\" y=\"14\" width=\"7\" height=\"6\" rx=\"1\"></rect>" +
        "<path d=\"M14 20h6\"></path></svg>\n            ";

    /// <summary>
    /// Only "charts" and "dashboards" match a link; any other value, including an empty string,
    /// leaves neither link marked current.
    /// </summary>
    [Parameter] public string ActiveArea { get; set; } = "charts";

    private static bool IsArabic
        => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";

    /// <summary>
    /// IsArabic reads the culture on every call, so each render picks up the culture in effect at
    /// that moment.
    /// </summary>
    private static string Text(string english, string arabic)
        => IsArabic ? arabic : english;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        bool chartsCurrent = ActiveArea == "charts";
        bool dashboardsCurrent = ActiveArea == "dashboards";

        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "analytics-navigation");
        builder.AddAttribute(2, "aria-label", Text("Analytics navigation", "التنقل في التحليلات"));
        builder.AddAttribute(3, "dir", IsArabic ? "rtl" : "ltr");

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "analytics-navigation-label");
        builder.AddContent(8, Text("Analytics", "التحليلات"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "analytics-navigation-links");

        builder.OpenElement(13, "a");
        // The href has no leading slash, so the browser resolves it against the document's base
        // URI.
        builder.AddAttribute(14, "href", "analytics/charts");
        // A null value makes Blazor omit the attribute entirely, so an inactive link carries no
        // class or aria-current rather than an empty one.
        builder.AddAttribute(15, "class", chartsCurrent ? "is-current" : null);
        builder.AddAttribute(16, "aria-current", chartsCurrent ? "page" : null);
        // The icon is added as raw markup so it renders as SVG, while the label after it goes
        // through AddContent and is HTML-encoded.
        builder.AddMarkupContent(18, ChartsIcon);
        builder.AddContent(19, Text("Charts", "الرسوم البيانية"));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "a");
        builder.AddAttribute(22, "href", "analytics/dashboards");
        builder.AddAttribute(23, "class", dashboardsCurrent ? "is-current" : null);
        builder.AddAttribute(24, "aria-current", dashboardsCurrent ? "page" : null);
        builder.AddMarkupContent(26, DashboardsIcon);
        builder.AddContent(27, Text("Dashboards", "لوحات المعلومات"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
