using System.Security.Cryptography;
using System.Text;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.DashboardFilters;

/// <summary>
/// Suggests dashboard filters for the fields the charts group or filter by.
/// </summary>
public static class AnalyticsDashboardFilterDiscovery
{
    /// <summary>
    /// One automatic-match filter per table, column and type in use. The Id is a hash of that
    /// key, so the same filter gets the same Id on every load.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFilter> Discover(IReadOnlyList<AnalyticsDashboardChartQuery> charts, AnalyticsCatalog catalog)
        => [.. charts
            .SelectMany(chart => AnalyticsDashboardFilterEngine.GetFields(chart.DashboardItemId, chart.Query, catalog)
                .Where(option => Uses(chart.Query, option.Field)))
            .GroupBy(option => $"{option.Table.Schema}|{option.Table.Name}|{option.Field.Column}|{option.FieldType}".ToUpperInvariant())
            .Select(group =>
            {
                var option = group.First();
                return new AnalyticsDashboardFilter(
                    new Guid(MD5.HashData(Encoding.UTF8.GetBytes(group.Key))), option.DisplayName, null,
                    AnalyticsDashboardFilterMode.AutoMatch, option.Field.Column, option.FieldType, AnalyticsFilterOperator.In,
                    [], option.Table, AnalyticsFilterControlKind.Automatic, AnalyticsFilterPlacement.Automatic);
            })];

    /// <summary>
    /// The stored filters, then the automatic ones that no stored filter replaces (same Id) and
    /// that still reach a chart.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFilter> ResolveFilters(
        IEnumerable<AnalyticsDashboardFilter> stored, IReadOnlyList<AnalyticsDashboardChartQuery> charts,
        AnalyticsCatalog catalog, IEnumerable<AnalyticsDashboardFilter> automatic)
    {
        var result = stored.ToList();
        result.AddRange(automatic.Where(filter => result.All(candidate => candidate.Id != filter.Id)
            && AnalyticsDashboardFilterEngine.ResolveTargets(filter, charts, catalog).Count > 0).ToList());
        return result;
    }

    /// <summary>
    /// Main placement always, More never; otherwise when the filter reaches a field some chart
    /// groups or filters by.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFilter> MainFilters(
        IReadOnlyList<AnalyticsDashboardFilter> visible, IReadOnlyList<AnalyticsDashboardChartQuery> charts, AnalyticsCatalog catalog)
        => [.. visible.Where(filter => filter.Placement == AnalyticsFilterPlacement.Main
            || filter.Placement != AnalyticsFilterPlacement.More
                && AnalyticsDashboardFilterEngine.ResolveTargets(filter, charts, catalog).Any(target =>
                    charts.Any(chart => chart.DashboardItemId == target.DashboardItemId && Uses(chart.Query, target.Field))))];

    private static bool Uses(AnalyticsQuery query, AnalyticsFieldRef field)
        => query.Selections.Any(selection => selection.Calculation == AnalyticsCalculation.None && selection.Field is { } used && Same(used, field))
            || query.Filters.Any(filter => Same(filter.Field, field));

    private static bool Same(AnalyticsFieldRef left, AnalyticsFieldRef right)
        => left.TableAlias.Equals(right.TableAlias, StringComparison.OrdinalIgnoreCase)
            && left.Column.Equals(right.Column, StringComparison.OrdinalIgnoreCase);
}
