/*
 * Declares private helper types nested in AnalyticsWorkspace: a mutable measure editor with
 * default values, immutable records that pair a field key or reference with its table and column,
 * a record naming a related table with two column names, and an enum of chart input families.
 */
using Cyrodor.Analytics.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace
{
    private sealed partial class MeasureEditor
    {
        /// <summary>
        /// Strings start empty rather than null, so a new editor holds no field key or name until
        /// one is set.
        /// </summary>
        public string FieldKey { get; set; } = string.Empty;
        public AnalyticsCalculation Calculation { get; set; } = AnalyticsCalculation.Sum;
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = "#22a7f0";
        /// <summary>
        /// Each editor gets its own empty filter list, so filters added to one measure are not
        /// shared with another.
        /// </summary>
        public List<FilterEditor> Filters { get; set; } = [];
    }

    private sealed record ReplacementFieldOption(string Key, string Label, AnalyticsFieldRef Field);
    private sealed record FieldOption(
        string Key,
        string Alias,
        string Label,
        AnalyticsTable Table,
        AnalyticsColumn Column);

    private sealed record ResolvedField(
        AnalyticsFieldRef Reference,
        AnalyticsTable Table,
        AnalyticsColumn Column);

    private sealed record RelatedTableOption(
        AnalyticsTable Table,
        string LeftAlias,
        string LeftColumn,
        string RightColumn);

    private enum ChartInputFamily
    {
        Table,
        GroupedTable,
        Metric,
        Gauge,
        Bullet,
        Circular,
        Map,
        Relationship,
        Force,
        Polar,
        Sparkline,
        Bubble,
        Cartesian
    }
}
