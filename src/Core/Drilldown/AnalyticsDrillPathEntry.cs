using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.Drilldown;

/// <summary>
/// One clicked point on a hierarchy drill: the level's field, the shown label and the raw value.
/// </summary>
public sealed record AnalyticsDrillPathEntry(AnalyticsFieldRef Field, string Label, string Value);
