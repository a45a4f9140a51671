namespace Cyrodor.Analytics.Contracts;

/// <summary>The tables a user may query, their relationships and the row cap of one query.</summary>
public sealed record AnalyticsCatalog(IReadOnlyList<AnalyticsTable> Tables, IReadOnlyList<AnalyticsRelationship> Relationships, IReadOnlyList<string>? ReferenceProviders, int MaximumRows);

/// <summary>A foreign key from <see cref="FromTable"/> to <see cref="ToTable"/>.</summary>
public sealed record AnalyticsRelationship(AnalyticsTableRef FromTable, string FromColumn, AnalyticsTableRef ToTable, string ToColumn);

public sealed record AnalyticsTable(AnalyticsTableRef Id, string DisplayName, IReadOnlyList<AnalyticsColumn> Columns, bool IsEfMapped);

public sealed record AnalyticsColumn(string Name, string DisplayName, AnalyticsFieldType FieldType, string DatabaseType, bool IsPrimaryKey, AnalyticsReferenceLabel? ReferenceLabel);

/// <summary>
/// Labels for the codes stored in a column: from a lookup table, a fixed value list or a provider,
/// as <see cref="Kind"/> says.
/// </summary>
public sealed record AnalyticsReferenceLabel
{
    public required AnalyticsTableRef SourceTable { get; init; }
    public required string SourceColumn { get; init; }
    public AnalyticsReferenceLabelKind Kind { get; init; }
    public string? DisplayName { get; init; }
    public AnalyticsTableRef? LookupTable { get; init; }
    public string? KeyColumn { get; init; }
    public string? LabelColumn { get; init; }
    public string? LabelColumnAr { get; init; }
    /// <summary>Lookup rows must match each of these column values.</summary>
    public IReadOnlyList<AnalyticsReferenceScope> Scope { get; init; } = [];
    public IReadOnlyList<AnalyticsReferenceValue> Values { get; init; } = [];
    public string? ProviderKey { get; init; }
}

public sealed record AnalyticsReferenceScope(string Column, string Value);

public sealed record AnalyticsReferenceValue(string Value, string Label, string? LabelAr);
