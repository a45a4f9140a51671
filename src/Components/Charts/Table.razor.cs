/*
 * Renders the frame as an HTML table inside a scrollable wrapper, with one header cell per column
 * name and one body row per frame row, each cell's text coming from DisplayValue given the value
 * and its column position; an empty frame renders a notice instead.
 */
namespace Cyrodor.Analytics.Blazor.Components.Charts;

public class TableChart : AnalyticsChartComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "analytics-render");
        __builder.AddAttribute(2, "aria-label", Title);
        __builder.AddAttribute(3, "b-zdlzrrs371");
// Only an empty row set is checked, so a frame with columns but no rows shows the notice and no
// header.
if (Frame.Rows.Count == 0) {
    __builder.AddMarkupContent(4, "<div class=\"analytics-render-empty\" b-zdlzrrs371>No matching data</div>");
} else {
    __builder.OpenElement(5, "div");
    __builder.AddAttribute(6, "class", "analytics-table-scroll");
    __builder.AddAttribute(7, "b-zdlzrrs371");
    __builder.OpenElement(8, "table");
    __builder.AddAttribute(9, "b-zdlzrrs371");
    __builder.OpenElement(10, "thead");
    __builder.AddAttribute(11, "b-zdlzrrs371");
    __builder.OpenElement(12, "tr");
    __builder.AddAttribute(13, "b-zdlzrrs371");
    foreach (var column in Frame.Columns) {
    __builder.OpenElement(14, "th");
    __builder.AddAttribute(15, "b-zdlzrrs371");
    __builder.AddContent(16, column.Name);
    __builder.CloseElement();
}
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(17, "\n                ");
    __builder.OpenElement(18, "tbody");
    __builder.AddAttribute(19, "b-zdlzrrs371");
    foreach (var row in Frame.Rows) {
    __builder.OpenElement(20, "tr");
    __builder.AddAttribute(21, "b-zdlzrrs371");
    // Cells follow row.Count, not the column count, so a row shorter or longer than Frame.Columns
    // gets that many cells; index is passed so DisplayValue can format by column.
    for (var index = 0; index < row.Count; index++) {
    __builder.OpenElement(22, "td");
    __builder.AddAttribute(23, "b-zdlzrrs371");
    __builder.AddContent(24, DisplayValue(row[index], index));
    __builder.CloseElement();
}
    __builder.CloseElement();
}
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.CloseElement();
}

        __builder.CloseElement();
    }
}
