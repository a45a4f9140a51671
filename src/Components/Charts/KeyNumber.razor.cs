/*
 * Shows one key figure: the frame and presentation are checked by AnalyticsChartDataValidation
 * first, then the component renders the validation message, an empty-data notice, or the last
 * column's name above the first row's last value with prefix, suffix and decimal places applied.
 */
using System;
using System.Linq;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components.Charts;

public class KeyNumberChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "analytics-render");
        __builder.AddAttribute(2, "aria-label", Title);
        __builder.AddAttribute(3, "b-hjkl2j6jcr");
// Validation runs before Frame.Rows is read, so an invalid frame shows its message in an alert and
// never reaches the row indexing below.
var error = AnalyticsChartDataValidation.Error(
    AnalyticsChartKind.KeyNumber,
    Frame,
    Presentation,
    QueryValueStartIndex);

if (error is not null) {
    __builder.OpenElement(4, "div");
    __builder.AddAttribute(5, "class", "analytics-render-empty");
    __builder.AddAttribute(6, "role", "alert");
    __builder.AddAttribute(7, "b-hjkl2j6jcr");
    __builder.AddContent(8, error);
    __builder.CloseElement();
} else if (Frame.Rows.Count == 0) {
    __builder.AddMarkupContent(9, "<div class=\"analytics-render-empty\" b-hjkl2j6jcr>No matching data</div>");
} else {
    __builder.OpenElement(10, "div");
    __builder.AddAttribute(11, "class", "analytics-kpi");
    __builder.AddAttribute(12, "b-hjkl2j6jcr");
    __builder.OpenElement(13, "span");
    __builder.AddAttribute(14, "b-hjkl2j6jcr");
    // LastOrDefault yields null when there are no columns, so the label renders empty instead of
    // throwing.
    __builder.AddContent(15, Frame.Columns.LastOrDefault()?.Name);
    __builder.CloseElement();
    __builder.AddMarkupContent(16, "\n            ");
    __builder.OpenElement(17, "strong");
    __builder.AddAttribute(18, "b-hjkl2j6jcr");
    // Decimal places are clamped into the standard N format: 2 gives "N2", so 1234.5 prints as
    // 1,234.50 under en-US, while 12 becomes N8 and -1 becomes N0; only row 0 is read, later rows
    // are ignored.
    __builder.AddContent(19, Presentation.ValuePrefix + 
        NumberValue(Frame.Rows[0].LastOrDefault()).ToString(
            $"N{Math.Clamp(Presentation.DecimalPlaces, 0, 8)}", System.Globalization.CultureInfo.CurrentCulture) + Presentation.ValueSuffix
    );
    __builder.CloseElement();
    __builder.CloseElement();
}

        __builder.CloseElement();
    }
}
