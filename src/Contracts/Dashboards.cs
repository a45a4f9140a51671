namespace Cyrodor.Analytics.Contracts;

public sealed record AnalyticsDashboardSummary(Guid Id, string Name, string? NameAr, int ItemCount, DateTimeOffset UpdatedAt);

public sealed record AnalyticsDashboard(Guid Id, string Name, string? NameAr, bool ShowNumbers, IReadOnlyList<AnalyticsDashboardItem> Items, IReadOnlyList<AnalyticsDashboardFilter> Filters, DateTimeOffset UpdatedAt);

public sealed record CreateAnalyticsDashboardRequest(string Name, string? NameAr, bool ShowNumbers);

public sealed record DuplicateAnalyticsDashboardRequest(string Name, string? NameAr, bool ShowNumbers);

public sealed record UpdateAnalyticsDashboardRequest(string Name, string? NameAr, bool ShowNumbers, IReadOnlyList<AnalyticsDashboardItem> Items, IReadOnlyList<AnalyticsDashboardFilter> Filters);

/// <summary>A chart, label or divider on a dashboard; charts keep a copy of their kind, query and presentation.</summary>
public sealed record AnalyticsDashboardItem(
    Guid Id,
    AnalyticsDashboardItemKind ItemKind,
    string Title,
    Guid? ChartId,
    AnalyticsChartKind? ChartKind,
    AnalyticsQuery? Query,
    AnalyticsDashboardLayout Layout,
    AnalyticsDashboardTitleStyle TitleStyle,
    AnalyticsChartPresentation? Presentation);

/// <summary>Position and size on the 12-column grid.</summary>
public sealed record AnalyticsDashboardLayout(int Order, int Width, int MarginBefore, int MarginAfter);

public sealed record AnalyticsDashboardTitleStyle(string Color, int FontSize, string FontWeight, string FontFamily, bool IsHidden);

/// <summary>The query of one chart item of a dashboard.</summary>
public sealed record AnalyticsDashboardChartQuery(Guid DashboardItemId, AnalyticsQuery Query);
