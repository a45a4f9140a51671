namespace Cyrodor.Analytics.Contracts;

/// <summary>The field a dashboard filter sets on one chart item.</summary>
public sealed record AnalyticsDashboardFilterTarget(Guid DashboardItemId, AnalyticsFieldRef Field);

/// <summary>
/// A dashboard filter. Automatic match reaches every chart field named <see cref="MatchColumn"/>
/// (of <see cref="MatchTable"/> when set); the other modes reach their <see cref="Targets"/>.
/// </summary>
public sealed record AnalyticsDashboardFilter(
    Guid Id,
    string Name,
    string? NameAr,
    AnalyticsDashboardFilterMode Mode,
    string? MatchColumn,
    AnalyticsFieldType FieldType,
    AnalyticsFilterOperator Operator,
    IReadOnlyList<AnalyticsDashboardFilterTarget> Targets,
    AnalyticsTableRef? MatchTable,
    AnalyticsFilterControlKind ControlKind,
    AnalyticsFilterPlacement Placement);

/// <summary>What a viewer chose in one filter: a value, a list, bounds or a date preset.</summary>
public sealed record AnalyticsDashboardFilterSelection(
    string? Value = null,
    List<string>? Values = null,
    string? From = null,
    string? To = null,
    string? DatePreset = null,
    bool Enabled = false);

public sealed record AnalyticsFilterValueOption(string Value, string Label);

public sealed record AnalyticsFilterValuesPage(IReadOnlyList<AnalyticsFilterValueOption> Items, bool HasMore);

/// <summary>
/// Distinct values of <see cref="Field"/> under <see cref="Query"/>. When <see cref="SelectedValues"/>
/// is set, the page holds those values, to show their labels.
/// </summary>
public sealed record AnalyticsFilterValuesRequest(AnalyticsQuery Query, AnalyticsFieldRef Field, string? Search, int Skip, int PageSize)
{
    public IReadOnlyList<string>? SelectedValues { get; init; }
}
