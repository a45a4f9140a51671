using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor;

/// <summary>
/// Frontend client for Cyrodor analytics operations.
/// </summary>
public interface IAnalyticsClient
{
    /// <summary>
    /// Loads metadata for discoverable analytics datasources.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsCatalog> GetCatalogAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs an analytics query and returns the authorized data frame.
    /// </summary>
    /// <param name="query">The analytics query to run.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsDataFrame> QueryAsync(AnalyticsQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads saved analytics chart summaries.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<IReadOnlyList<AnalyticsChartSummary>> GetChartsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads one saved analytics chart.
    /// </summary>
    /// <param name="chartId">The chart identifier.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsChartDefinition> GetChartAsync(Guid chartId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a new analytics chart.
    /// </summary>
    /// <param name="request">The chart request.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsChartDefinition> CreateChartAsync(CreateAnalyticsChartRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing analytics chart.
    /// </summary>
    /// <param name="chartId">The chart identifier.</param>
    /// <param name="request">The update request.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsChartDefinition> UpdateChartAsync(Guid chartId, UpdateAnalyticsChartRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a saved analytics chart.
    /// </summary>
    /// <param name="chartId">The chart identifier.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task DeleteChartAsync(Guid chartId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads saved analytics dashboard summaries.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<IReadOnlyList<AnalyticsDashboardSummary>> GetDashboardsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads one saved analytics dashboard.
    /// </summary>
    /// <param name="dashboardId">The dashboard identifier.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsDashboard> GetDashboardAsync(Guid dashboardId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a new analytics dashboard.
    /// </summary>
    /// <param name="request">The dashboard request.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsDashboard> CreateDashboardAsync(CreateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing analytics dashboard.
    /// </summary>
    /// <param name="dashboardId">The dashboard identifier.</param>
    /// <param name="request">The update request.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsDashboard> UpdateDashboardAsync(Guid dashboardId, UpdateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a saved analytics dashboard.
    /// </summary>
    /// <param name="dashboardId">The dashboard identifier.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task DeleteDashboardAsync(Guid dashboardId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Duplicates a saved analytics dashboard.
    /// </summary>
    /// <param name="dashboardId">The dashboard identifier.</param>
    /// <param name="request">The duplicate request.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsDashboard> DuplicateDashboardAsync(Guid dashboardId, DuplicateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a manually configured code-to-label mapping.
    /// </summary>
    /// <param name="mapping">The mapping configuration.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task SaveReferenceLabelAsync(AnalyticsReferenceLabel mapping, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("Reference label configuration is not supported."));

    /// <summary>
    /// Removes a manually configured code-to-label mapping.
    /// </summary>
    /// <param name="table">The mapped table.</param>
    /// <param name="column">The mapped column.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task DeleteReferenceLabelAsync(AnalyticsTableRef table, string column, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("Reference label configuration is not supported."));

    /// <summary>
    /// Loads filter values suggested by the exact filter request.
    /// </summary>
    /// <param name="request">The exact filter-values request.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<AnalyticsFilterValuesPage> GetFilterValuesAsync(AnalyticsFilterValuesRequest request, CancellationToken cancellationToken = default)
        => Task.FromException<AnalyticsFilterValuesPage>(new NotSupportedException("This analytics client does not support filter value lookup."));
}
