namespace Cyrodor.Analytics.Contracts;

/// <summary>A catalog table; <see cref="Key"/> is "schema.name".</summary>
public sealed record AnalyticsTableRef(string Schema, string Name)
{
    public string Key => $"{Schema}.{Name}";
}

/// <summary>A column of the table under an alias of the query.</summary>
public sealed record AnalyticsFieldRef(string TableAlias, string Column);

public sealed record AnalyticsQueryTable(AnalyticsTableRef Table, string Alias);

public sealed record AnalyticsJoin(string LeftTableAlias, string LeftColumn, AnalyticsQueryTable RightTable, string RightColumn, AnalyticsJoinKind Kind);

/// <summary>A row condition; In and NotIn use <see cref="Values"/>, the others <see cref="Value"/>.</summary>
public sealed record AnalyticsFilter(AnalyticsFieldRef Field, AnalyticsFilterOperator Operator, string? Value, IReadOnlyList<string>? Values);

/// <summary>
/// One result column. A null field counts rows; <see cref="AnalyticsCalculation.None"/> groups by
/// the field. <see cref="Filters"/> limit the rows of this calculation only.
/// </summary>
public sealed record AnalyticsSelection(AnalyticsFieldRef? Field, AnalyticsCalculation Calculation, string Name)
{
    public List<AnalyticsFilter>? Filters { get; init; }
}

public sealed record AnalyticsSort(string SelectionName, bool Descending);

public sealed record AnalyticsQuery
{
    public required AnalyticsQueryTable Source { get; init; }
    public IReadOnlyList<AnalyticsJoin> Joins { get; init; } = [];
    public List<AnalyticsSelection> Selections { get; init; } = [];
    public IReadOnlyList<AnalyticsFilter> Filters { get; init; } = [];
    public IReadOnlyList<AnalyticsSort> Sorts { get; init; } = [];
    public int Limit { get; init; }
}

/// <summary><see cref="ValueLabels"/> maps stored codes to their reference labels.</summary>
public sealed record AnalyticsResultColumn(string Name)
{
    public IReadOnlyDictionary<string, string>? ValueLabels { get; init; }
}

/// <summary>Query result; <see cref="WasLimited"/> is set when rows beyond the limit were cut.</summary>
public sealed record AnalyticsDataFrame(IReadOnlyList<AnalyticsResultColumn> Columns, IReadOnlyList<IReadOnlyList<System.Text.Json.JsonElement?>> Rows, bool WasLimited);
