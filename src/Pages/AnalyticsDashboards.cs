/*
 * Renders the dashboards page at /analytics/dashboards. It sets the browser title in English or
 * Arabic according to the UI culture and draws the shared analytics navigation with the dashboards
 * link marked current. It then wraps the dashboard studio component in a padded page container. An
 * inline style block gives that container a background, which switches colour when the html
 * element carries a dark theme attribute.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrodor.Analytics.Blazor.Pages;

[Route("/analytics/dashboards")]
public class AnalyticsDashboards : ComponentBase
{
    private const string PageStyles =
        "<style>\n" +
        "    .analytics-dashboard-page {\n" +
        "        min-height: 100%;\n" +
        "        padding: clamp(1rem, 2vw, 2rem);\n" +
        "        background: #f5f7fb;\n" +
        "    }\n" +
        "\n" +
        "    html[data-theme=\"dark\"] .analytics-dashboard-page {\n" +
        "        background: #101827;\n" +
        "    }\n" +
        "</style>";

    private static bool IsArabic
        => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle takes its text as child content, so the title is built as a fragment; the
        // sequence number inside it belongs to the fragment's own builder.
        RenderFragment title = titleBuilder =>
            titleBuilder.AddContent(2, IsArabic ? "لوحات المعلومات | التحليلات" : "Dashboards | Analytics");

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<AnalyticsNavigation>(4);
        builder.AddComponentParameter(5, nameof(AnalyticsNavigation.ActiveArea), "dashboards");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "analytics-dashboard-page");
        builder.OpenComponent<Cyrodor.Analytics.Blazor.Components.AnalyticsDashboardStudio>(9);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n\n");
        // The style block is emitted as raw markup after the container, and its selectors target
        // the class set on the div above.
        builder.AddMarkupContent(11, PageStyles);
    }
}
