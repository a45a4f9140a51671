using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.Drilldown;

/// <summary>
/// Builds the queries shown after a point click.
/// </summary>
public static class AnalyticsDrilldownEngine
{
    /// <summary>
    /// The category (first selection without a calculation) becomes <c>levels[path.Count]</c>,
    /// and every path entry adds an equality filter.
    /// </summary>
    public static AnalyticsQuery BuildHierarchyQuery(AnalyticsQuery query, IReadOnlyList<AnalyticsDrilldownLevel> levels, IReadOnlyList<AnalyticsDrillPathEntry> path)
    {
        var level = levels[path.Count];
        var selections = query.Selections.ToList();
        var sorts = query.Sorts;
        var index = selections.FindIndex(selection => selection.Calculation == AnalyticsCalculation.None);
        if (index >= 0)
        {
            // Sorts refer to the selection by name, so they follow the rename.
            var oldName = selections[index].Name;
            selections[index] = selections[index] with { Field = level.Field, Name = level.Name };
            sorts = [.. sorts.Select(sort => sort.SelectionName == oldName ? sort with { SelectionName = level.Name } : sort)];
        }
        return query with
        {
            Selections = selections,
            Sorts = sorts,
            Filters = [.. query.Filters, .. path.Select(entry => Equal(entry.Field, entry.Value))]
        };
    }

    /// <summary>
    /// The other chart's query, limited to rows where <paramref name="field"/> equals the value.
    /// </summary>
    public static AnalyticsQuery BuildReplacementQuery(AnalyticsQuery query, AnalyticsFieldRef field, string value)
        => query with { Filters = [.. query.Filters, Equal(field, value)] };

    private static AnalyticsFilter Equal(AnalyticsFieldRef field, string value)
        => new(field, AnalyticsFilterOperator.Equals, value, null);
}
