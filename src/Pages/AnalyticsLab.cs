/*
 * Renders the charts page, reachable at both /analytics and /analytics/charts. It shows a
 * culture-dependent browser title, the shared navigation with the charts link marked current, and
 * the analytics workspace component with a localized title.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrodor.Analytics.Blazor.Pages;

[Route("/analytics")]
[Route("/analytics/charts")]
public class AnalyticsLab : ComponentBase
{
    private static bool IsArabic
        => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment title = titleBuilder =>
            titleBuilder.AddContent(2, IsArabic ? "الرسوم البيانية | التحليلات" : "Charts | Analytics");

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<AnalyticsNavigation>(4);
        builder.AddComponentParameter(5, nameof(AnalyticsNavigation.ActiveArea), "charts");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");

        // Title is passed by string name, so it must match a parameter on AnalyticsWorkspace; a
        // mismatch surfaces only at runtime when the component receives its parameters.
        string workspaceTitle = IsArabic ? "الرسوم البيانية" : "Charts";
        builder.OpenComponent<Cyrodor.Analytics.Blazor.Components.AnalyticsWorkspace>(7);
        builder.AddComponentParameter(8, "Title", workspaceTitle);
        builder.CloseComponent();
    }
}
