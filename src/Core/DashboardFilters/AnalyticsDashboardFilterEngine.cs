using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.DashboardFilters;

/// <summary>
/// Works out which chart fields a dashboard filter reaches and adds its conditions to a query.
/// </summary>
public static class AnalyticsDashboardFilterEngine
{
    /// <summary>
    /// Automatic match: every chart field with the match column (ignoring case), the same type and,
    /// when set, the same table. Other modes: the stored targets whose chart is present.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFilterTarget> ResolveTargets(
        AnalyticsDashboardFilter filter, IReadOnlyList<AnalyticsDashboardChartQuery> charts, AnalyticsCatalog catalog)
        => filter.Mode == AnalyticsDashboardFilterMode.AutoMatch
            ? [.. charts.SelectMany(chart => GetFields(chart.DashboardItemId, chart.Query, catalog))
                .Where(option => option.FieldType == filter.FieldType
                    && option.Field.Column.Equals(filter.MatchColumn, StringComparison.OrdinalIgnoreCase)
                    && (filter.MatchTable is null || SameTable(option.Table, filter.MatchTable)))
                .Select(option => new AnalyticsDashboardFilterTarget(option.DashboardItemId, option.Field))]
            : [.. filter.Targets.Where(target => charts.Any(chart => chart.DashboardItemId == target.DashboardItemId))];

    /// <summary>
    /// One option per catalog column of the query's source and joined tables, under their aliases.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFieldOption> GetFields(Guid itemId, AnalyticsQuery query, AnalyticsCatalog catalog)
        => [.. query.Joins.Select(join => join.RightTable).Prepend(query.Source)
            .SelectMany(source => catalog.Tables.Where(table => SameTable(table.Id, source.Table)).Take(1)
                .SelectMany(table => table.Columns.Select(column => new AnalyticsDashboardFieldOption(
                    itemId, $"{source.Alias}|{column.Name}", new AnalyticsFieldRef(source.Alias, column.Name),
                    table.Id, table.DisplayName, column.DisplayName, column.FieldType))))];

    /// <summary>
    /// Schema and name compared ignoring case.
    /// </summary>
    public static bool SameTable(AnalyticsTableRef left, AnalyticsTableRef right)
        => string.Equals(left.Schema, right.Schema, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds a row filter for each active filter that reaches the item.
    /// </summary>
    public static AnalyticsQuery Apply(
        Guid itemId,
        AnalyticsQuery query,
        IEnumerable<AnalyticsDashboardFilter> filters,
        IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> selections,
        IReadOnlyList<AnalyticsDashboardChartQuery> charts,
        AnalyticsCatalog catalog)
    {
        var added = new List<AnalyticsFilter>();
        foreach (var filter in filters)
        {
            var selection = selections.GetValueOrDefault(filter.Id) ?? new AnalyticsDashboardFilterSelection();
            if (AnalyticsDashboardFilterSelectionHelper.Validate(filter, selection) is not null) continue;
            foreach (var target in ResolveTargets(filter, charts, catalog).Where(target => target.DashboardItemId == itemId))
                added.AddRange(AnalyticsDashboardFilterSelectionHelper.Conditions(filter, selection, target.Field));
        }
        return added.Count == 0 ? query : query with { Filters = [.. query.Filters, .. added] };
    }
}
