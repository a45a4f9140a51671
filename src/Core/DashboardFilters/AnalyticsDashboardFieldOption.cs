using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.DashboardFilters;

/// <summary>
/// A column a dashboard chart can be filtered on; <see cref="Key"/> is "alias|column".
/// </summary>
public sealed record AnalyticsDashboardFieldOption(
    Guid DashboardItemId,
    string Key,
    AnalyticsFieldRef Field,
    AnalyticsTableRef Table,
    string TableName,
    string DisplayName,
    AnalyticsFieldType FieldType);
