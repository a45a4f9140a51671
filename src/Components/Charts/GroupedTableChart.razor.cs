/*
 * Renders an analytics frame as collapsible groups. Rows are grouped by the raw JSON text of their
 * first cell, and each group becomes an open details element: its summary shows the first column's
 * name, the group's first value and its row count, and a TableChart of the remaining columns
 * follows. A frame with fewer than two columns or no rows is shown as one plain TableChart
 * instead.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components.Charts
{
    /// <summary>
    /// Renders a grouped table chart: groups rows by the first dimension column,
    /// then shows the remaining columns as a subtable under each group.
    /// </summary>
    public class GroupedTableChart : AnalyticsChartComponentBase
    {
        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diff can match the same frames across
        /// renders, and they must not be computed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "analytics-grouped-table");
            __builder.AddAttribute(2, "aria-label", Title);
            __builder.AddAttribute(3, "b-l8f7wpk72m");
            // With a single column, removing the grouping column would leave each subtable with no
            // columns.
            if (Frame.Columns.Count < 2 || Frame.Rows.Count == 0)
            {
                // Fallback to regular table for invalid grouped data
                __builder.OpenComponent(4, typeof(TableChart));
                __builder.AddComponentParameter(5, "Frame", Frame);
                __builder.AddComponentParameter(6, "Title", Title);
                __builder.AddComponentParameter(7, "Presentation", Presentation);
                __builder.CloseComponent();
            }
            else
            {
                // Group rows by first dimension value
                var groups = Frame.Rows.GroupBy(row => row.FirstOrDefault()?.GetRawText() ?? "null");
                // An empty row and a JSON null first cell both get the key "null", so they share a
                // group. Groups keep the order of first appearance, so keys "b","a","b" give
                // groups b then a.
                foreach (var group in groups)
                {
                    __builder.OpenElement(8, "details");
                    __builder.AddAttribute(9, "open");
                    __builder.AddAttribute(10, "b-l8f7wpk72m");
                    // GroupBy keys are distinct, so each details element keeps a stable identity
                    // when groups reorder between renders.
                    __builder.SetKey(group.Key);
                    // Use the first row of the group as the summary label
                    __builder.OpenElement(11, "summary");
                    __builder.AddAttribute(12, "b-l8f7wpk72m");
                    __builder.AddContent(13, Frame.Columns[0].Name);
                    __builder.AddContent(14, ": ");
                    __builder.AddContent(15, DisplayValue(group.First().FirstOrDefault(), 0));
                    __builder.AddContent(16, " (");
                    // For keys "a","a","b", group a shows "(2)".
                    __builder.AddContent(17, group.Count());
                    __builder.AddContent(18, ")");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(19, "\n                ");
                    // Subtable: remaining columns for this group
                    var subFrame = new AnalyticsDataFrame(
                        new List<AnalyticsResultColumn>(Frame.Columns.Skip(1)),
                        group.Select(row => new List<System.Text.Json.JsonElement?>(row.Skip(1))).ToList(),
                        false);
                    // Each row drops its first cell, matching Columns.Skip(1), so the cells stay
                    // aligned with their columns.
                    __builder.OpenComponent(20, typeof(TableChart));
                    __builder.AddComponentParameter(21, "Frame", subFrame);
                    __builder.AddComponentParameter(22, "Title", Title);
                    __builder.AddComponentParameter(23, "Presentation", Presentation);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
    }
}
