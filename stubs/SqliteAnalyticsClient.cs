// Replaces the analytics service: a stand-in for testing and the demo host.
using System.Globalization;
using System.Text;
using System.Text.Json;
using Cyrodor.Analytics.Blazor;
using Cyrodor.Analytics.Contracts;
using Microsoft.Data.Sqlite;

namespace Cyrodor.Analytics.Stubs;

/// <summary>
/// An <see cref="IAnalyticsClient"/> over an in-memory SQLite database seeded from seed.sql.
/// Charts, dashboards and reference labels live as long as the object.
/// </summary>
public sealed class SqliteAnalyticsClient : IAnalyticsClient, IDisposable
{
    private const string Schema = "main";
    private const int MaximumRows = 5000;
    private readonly object _gate = new();
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly Dictionary<Guid, (AnalyticsChartDefinition Chart, DateTimeOffset UpdatedAt)> _charts = [];
    private readonly Dictionary<Guid, AnalyticsDashboard> _dashboards = [];
    private readonly Dictionary<string, AnalyticsReferenceLabel> _labels = new(StringComparer.OrdinalIgnoreCase);

    public SqliteAnalyticsClient()
    {
        _connection.Open();
        using var seed = new StreamReader(typeof(SqliteAnalyticsClient).Assembly.GetManifestResourceStream("Cyrodor.Analytics.Stubs.seed.sql")!);
        using var command = _connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON;\n" + seed.ReadToEnd();
        command.ExecuteNonQuery();
    }

    public void Dispose() => _connection.Dispose();

    public Task<AnalyticsCatalog> GetCatalogAsync(CancellationToken cancellationToken = default) => Locked(Catalog);

    public Task<AnalyticsDataFrame> QueryAsync(AnalyticsQuery query, CancellationToken cancellationToken = default) => Locked(() =>
    {
        var catalog = Catalog();
        var scope = new QueryScope(catalog, _connection.CreateCommand());
        var from = scope.From(query);
        if (query.Selections.Count == 0) throw new AnalyticsClientException("Choose at least one column.");
        var plain = query.Selections.Select(s => s.Calculation is AnalyticsCalculation.None or AnalyticsCalculation.Value).ToList();
        var expressions = query.Selections.Select(scope.Expression).ToList();
        var sql = new StringBuilder("SELECT ").AppendJoin(", ", expressions).Append(from).Append(scope.Where(query.Filters));
        if (plain.Contains(false) && plain.Contains(true))
            sql.Append(" GROUP BY ").AppendJoin(", ", expressions.Where((_, i) => plain[i]));
        if (query.Sorts.Count > 0)
            sql.Append(" ORDER BY ").AppendJoin(", ", query.Sorts.Select(sort =>
            {
                var index = query.Selections.FindIndex(s => s.Name == sort.SelectionName);
                if (index < 0) throw new AnalyticsClientException($"Unknown sort column {sort.SelectionName}.");
                return (index + 1) + (sort.Descending ? " DESC" : "");
            }));
        var limit = query.Limit > 0 ? Math.Min(query.Limit, MaximumRows) : MaximumRows;
        sql.Append(" LIMIT ").Append(scope.Add(limit + 1));
        scope.Command.CommandText = sql.ToString();
        var rows = Read(scope.Command, reader => (IReadOnlyList<JsonElement?>)Enumerable.Range(0, reader.FieldCount)
            .Select(i => reader.IsDBNull(i) ? (JsonElement?)null : JsonSerializer.SerializeToElement(reader.GetValue(i))).ToList());
        var columns = query.Selections.Select(s => new AnalyticsResultColumn(s.Name)
        {
            ValueLabels = s.Field is null || s.Calculation is not (AnalyticsCalculation.None or AnalyticsCalculation.Value or AnalyticsCalculation.Min or AnalyticsCalculation.Max)
                ? null : Labels(catalog, _labels.GetValueOrDefault(LabelKey(scope.Aliases[s.Field.TableAlias].Id, s.Field.Column)))
        }).ToList();
        return new AnalyticsDataFrame(columns, rows.Take(limit).ToList(), rows.Count > limit);
    });

    public Task<AnalyticsFilterValuesPage> GetFilterValuesAsync(AnalyticsFilterValuesRequest request, CancellationToken cancellationToken = default) => Locked(() =>
    {
        var catalog = Catalog();
        var scope = new QueryScope(catalog, _connection.CreateCommand());
        var from = scope.From(request.Query);
        var field = scope.Field(request.Field);
        var labels = Labels(catalog, _labels.GetValueOrDefault(LabelKey(scope.Aliases[request.Field.TableAlias].Id, request.Field.Column)));
        var conditions = request.Query.Filters.Select(scope.Condition).Append($"{field} IS NOT NULL").ToList();
        if (request.SelectedValues is { } selected) conditions.Add($"{field} IN ({string.Join(", ", selected.Select(scope.Add))})");
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var codes = labels?.Where(l => l.Value.Contains(request.Search, StringComparison.CurrentCultureIgnoreCase)).Select(l => scope.Add(l.Key)) ?? [];
            conditions.Add($"({field} LIKE '%' || {scope.Add(Like(request.Search))} || '%' ESCAPE '\\' OR {field} IN ({string.Join(", ", codes)}))");
        }
        scope.Command.CommandText = $"SELECT DISTINCT {field}{from} WHERE {string.Join(" AND ", conditions)} ORDER BY 1 LIMIT {scope.Add(request.PageSize + 1)} OFFSET {scope.Add(request.Skip)}";
        var values = Read(scope.Command, reader => Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!);
        return new AnalyticsFilterValuesPage(values.Take(request.PageSize)
            .Select(value => new AnalyticsFilterValueOption(value, labels?.GetValueOrDefault(value) ?? value)).ToList(), values.Count > request.PageSize);
    });

    public Task<IReadOnlyList<AnalyticsChartSummary>> GetChartsAsync(CancellationToken cancellationToken = default) => Locked<IReadOnlyList<AnalyticsChartSummary>>(() =>
        _charts.Values.OrderByDescending(c => c.UpdatedAt)
            .Select(c => new AnalyticsChartSummary(c.Chart.Id, c.Chart.Name, c.Chart.NameAr, c.Chart.Kind, c.UpdatedAt)).ToList());

    public Task<AnalyticsChartDefinition> GetChartAsync(Guid chartId, CancellationToken cancellationToken = default) => Locked(() => Copy(Chart(chartId)));

    public Task<AnalyticsChartDefinition> CreateChartAsync(CreateAnalyticsChartRequest request, CancellationToken cancellationToken = default) => Locked(() =>
        SaveChart(new(Guid.NewGuid(), request.Name, request.NameAr, request.Kind, request.Query, request.Presentation)));

    public Task<AnalyticsChartDefinition> UpdateChartAsync(Guid chartId, UpdateAnalyticsChartRequest request, CancellationToken cancellationToken = default) => Locked(() =>
        SaveChart(new(Chart(chartId).Id, request.Name, request.NameAr, request.Kind, request.Query, request.Presentation)));

    public Task DeleteChartAsync(Guid chartId, CancellationToken cancellationToken = default) => Locked(() =>
        _charts.Remove(chartId) ? true : throw NotFound("chart"));

    public Task<IReadOnlyList<AnalyticsDashboardSummary>> GetDashboardsAsync(CancellationToken cancellationToken = default) => Locked<IReadOnlyList<AnalyticsDashboardSummary>>(() =>
        _dashboards.Values.OrderByDescending(d => d.UpdatedAt)
            .Select(d => new AnalyticsDashboardSummary(d.Id, d.Name, d.NameAr, d.Items.Count, d.UpdatedAt)).ToList());

    public Task<AnalyticsDashboard> GetDashboardAsync(Guid dashboardId, CancellationToken cancellationToken = default) => Locked(() => Copy(Dashboard(dashboardId)));

    public Task<AnalyticsDashboard> CreateDashboardAsync(CreateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default) => Locked(() =>
        SaveDashboard(new(Guid.NewGuid(), request.Name, request.NameAr, request.ShowNumbers, [], [], DateTimeOffset.UtcNow)));

    public Task<AnalyticsDashboard> UpdateDashboardAsync(Guid dashboardId, UpdateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default) => Locked(() =>
        SaveDashboard(new(Dashboard(dashboardId).Id, request.Name, request.NameAr, request.ShowNumbers, request.Items, request.Filters, DateTimeOffset.UtcNow)));

    public Task DeleteDashboardAsync(Guid dashboardId, CancellationToken cancellationToken = default) => Locked(() =>
        _dashboards.Remove(dashboardId) ? true : throw NotFound("dashboard"));

    public Task<AnalyticsDashboard> DuplicateDashboardAsync(Guid dashboardId, DuplicateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default) => Locked(() =>
    {
        var source = Dashboard(dashboardId);
        return SaveDashboard(source with { Id = Guid.NewGuid(), Name = request.Name, NameAr = request.NameAr, ShowNumbers = request.ShowNumbers, UpdatedAt = DateTimeOffset.UtcNow });
    });

    public Task SaveReferenceLabelAsync(AnalyticsReferenceLabel mapping, CancellationToken cancellationToken = default) => Locked(() =>
    {
        var catalog = Catalog();
        QueryScope.Column(QueryScope.Table(catalog, mapping.SourceTable), mapping.SourceColumn);
        Labels(catalog, mapping);
        _labels[LabelKey(mapping.SourceTable, mapping.SourceColumn)] = Copy(mapping);
        return true;
    });

    public Task DeleteReferenceLabelAsync(AnalyticsTableRef table, string column, CancellationToken cancellationToken = default) => Locked(() =>
        _labels.Remove(LabelKey(table, column)));

    private AnalyticsCatalog Catalog()
    {
        var tables = new List<AnalyticsTable>();
        var relationships = new List<AnalyticsRelationship>();
        foreach (var name in Read(Command("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name"), r => r.GetString(0)))
        {
            var id = new AnalyticsTableRef(Schema, name);
            tables.Add(new(id, DisplayName(name), Read(Command("SELECT name, type, pk FROM pragma_table_info($t)", name), r => new AnalyticsColumn(
                r.GetString(0), DisplayName(r.GetString(0)), FieldType(r.GetString(1)), r.GetString(1), r.GetInt32(2) > 0,
                _labels.GetValueOrDefault(LabelKey(id, r.GetString(0))))), false));
            relationships.AddRange(Read(Command("SELECT \"from\", \"table\", \"to\" FROM pragma_foreign_key_list($t)", name),
                r => new AnalyticsRelationship(id, r.GetString(0), new(Schema, r.GetString(1)), r.GetString(2))));
        }
        // A provider is a lookup table that names codes: its key is the table name.
        var providers = tables.Where(t => t.Columns.Any(c => c.Name == "code") && t.Columns.Any(c => c.Name == "name")).Select(t => t.Id.Name).ToList();
        return new(tables, relationships, providers, MaximumRows);
    }

    /// <summary>Code → label of a saved mapping (Arabic labels under an Arabic UI culture); null for none.</summary>
    private Dictionary<string, string>? Labels(AnalyticsCatalog catalog, AnalyticsReferenceLabel? label)
    {
        var arabic = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";
        if (label?.Kind == AnalyticsReferenceLabelKind.ValueList)
        {
            var values = new Dictionary<string, string>();
            foreach (var value in label.Values) values[value.Value] = arabic && !string.IsNullOrEmpty(value.LabelAr) ? value.LabelAr : value.Label;
            return values;
        }
        if (label is { Kind: AnalyticsReferenceLabelKind.Provider, ProviderKey: { } provider })
            label = label with { Kind = AnalyticsReferenceLabelKind.ReferenceTable, LookupTable = new(Schema, provider), KeyColumn = "code", LabelColumn = "name", LabelColumnAr = "name_ar", Scope = [] };
        if (label is not { Kind: AnalyticsReferenceLabelKind.ReferenceTable, LookupTable: { } lookup }) return null;
        if (label.KeyColumn is null || label.LabelColumn is null) throw new AnalyticsClientException("Choose the key and label columns.");
        var scope = new QueryScope(catalog, _connection.CreateCommand());
        var from = scope.From(new AnalyticsQuery { Source = new(lookup, "l") });
        var text = scope.Field(new("l", label.LabelColumn));
        if (arabic && label.LabelColumnAr is not null) text = $"COALESCE({scope.Field(new("l", label.LabelColumnAr))}, {text})";
        scope.Command.CommandText = $"SELECT {scope.Field(new("l", label.KeyColumn))}, {text}{from}"
            + scope.Where(label.Scope.Select(s => new AnalyticsFilter(new("l", s.Column), AnalyticsFilterOperator.Equal, s.Value, null)).ToList());
        var labels = new Dictionary<string, string>();
        foreach (var (key, value) in Read(scope.Command, r => (r.GetValue(0), r.GetValue(1))))
            if (key is not DBNull) labels[Convert.ToString(key, CultureInfo.InvariantCulture)!] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return labels;
    }

    private AnalyticsChartDefinition Chart(Guid id) => _charts.TryGetValue(id, out var chart) ? chart.Chart : throw NotFound("chart");

    private AnalyticsDashboard Dashboard(Guid id) => _dashboards.TryGetValue(id, out var dashboard) ? dashboard : throw NotFound("dashboard");

    private AnalyticsChartDefinition SaveChart(AnalyticsChartDefinition chart)
    {
        _charts[chart.Id] = (Copy(chart), DateTimeOffset.UtcNow);
        return Copy(chart);
    }

    private AnalyticsDashboard SaveDashboard(AnalyticsDashboard dashboard)
    {
        _dashboards[dashboard.Id] = Copy(dashboard);
        return Copy(dashboard);
    }

    /// <summary>Stored and returned objects are copies, as if they had crossed the wire.</summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value))!;

    private static AnalyticsClientException NotFound(string what) => new($"The {what} was not found.");

    private static string LabelKey(AnalyticsTableRef table, string column) => table.Key + "|" + column;

    private static string DisplayName(string name) => char.ToUpperInvariant(name[0]) + name[1..].Replace('_', ' ');

    private static string Like(string? value) => (value ?? "").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    private static AnalyticsFieldType FieldType(string type) => type.ToUpperInvariant() switch
    {
        var t when t.Contains("BOOL") => AnalyticsFieldType.Boolean,
        var t when t.Contains("DATE") || t.Contains("TIME") => AnalyticsFieldType.DateTime,
        var t when new[] { "INT", "REAL", "FLOA", "DOUB", "NUM", "DEC" }.Any(t.Contains) => AnalyticsFieldType.Number,
        var t when t.Contains("CHAR") || t.Contains("TEXT") || t.Contains("CLOB") => AnalyticsFieldType.Text,
        var t when t.Contains("BLOB") => AnalyticsFieldType.Binary,
        _ => AnalyticsFieldType.Unknown
    };

    private SqliteCommand Command(string sql, string? table = null)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        if (table is not null) command.Parameters.AddWithValue("$t", table);
        return command;
    }

    private static List<T> Read<T>(SqliteCommand command, Func<SqliteDataReader, T> map)
    {
        using (command)
        using (var reader = command.ExecuteReader())
        {
            var rows = new List<T>();
            while (reader.Read()) rows.Add(map(reader));
            return rows;
        }
    }

    /// <summary>Runs under the lock; failures come back as a faulted task, SQLite errors as <see cref="AnalyticsClientException"/>.</summary>
    private Task<T> Locked<T>(Func<T> work)
    {
        try
        {
            lock (_gate) return Task.FromResult(work());
        }
        catch (SqliteException exception)
        {
            return Task.FromException<T>(new AnalyticsClientException(exception.Message));
        }
        catch (Exception exception)
        {
            return Task.FromException<T>(exception);
        }
    }

    /// <summary>
    /// Builds one statement: tables and columns are checked against the catalog and quoted, values
    /// become parameters of <see cref="Command"/>.
    /// </summary>
    private sealed class QueryScope(AnalyticsCatalog catalog, SqliteCommand command)
    {
        public SqliteCommand Command { get; } = command;
        public Dictionary<string, AnalyticsTable> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);

        public static AnalyticsTable Table(AnalyticsCatalog catalog, AnalyticsTableRef table) => catalog.Tables.FirstOrDefault(t =>
            t.Id.Schema.Equals(table.Schema, StringComparison.OrdinalIgnoreCase) && t.Id.Name.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
            ?? throw new AnalyticsClientException($"Unknown table {table.Key}.");

        public static AnalyticsColumn Column(AnalyticsTable table, string column) => table.Columns.FirstOrDefault(c =>
            c.Name.Equals(column, StringComparison.OrdinalIgnoreCase)) ?? throw new AnalyticsClientException($"Unknown column {table.Id.Key}.{column}.");

        public string Add(object? value)
        {
            var name = "$p" + Command.Parameters.Count;
            Command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return name;
        }

        public string From(AnalyticsQuery query)
        {
            var sql = new StringBuilder(" FROM ").Append(Register(query.Source));
            foreach (var join in query.Joins)
            {
                var left = Field(new(join.LeftTableAlias, join.LeftColumn));
                sql.Append(join.Kind == AnalyticsJoinKind.Left ? " LEFT JOIN " : " INNER JOIN ").Append(Register(join.RightTable))
                    .Append(" ON ").Append(left).Append(" = ").Append(Field(new(join.RightTable.Alias, join.RightColumn)));
            }
            return sql.ToString();
        }

        public string Field(AnalyticsFieldRef field) => Aliases.TryGetValue(field.TableAlias, out var table)
            ? Quote(field.TableAlias) + "." + Quote(Column(table, field.Column).Name)
            : throw new AnalyticsClientException($"Unknown table alias {field.TableAlias}.");

        public string Where(IReadOnlyList<AnalyticsFilter> filters) =>
            filters.Count == 0 ? "" : " WHERE " + string.Join(" AND ", filters.Select(Condition));

        public string Expression(AnalyticsSelection selection)
        {
            if (selection.Calculation is AnalyticsCalculation.None or AnalyticsCalculation.Value)
                return Field(selection.Field ?? throw new AnalyticsClientException($"The column {selection.Name} needs a field."));
            var value = selection.Field is null ? "1" : Field(selection.Field);
            if (selection.Filters is { Count: > 0 } filters) value = $"CASE WHEN {string.Join(" AND ", filters.Select(Condition))} THEN {value} END";
            return selection.Calculation switch
            {
                AnalyticsCalculation.Count => $"COUNT({value})",
                AnalyticsCalculation.DistinctCount => $"COUNT(DISTINCT {value})",
                AnalyticsCalculation.Sum => $"SUM({value})",
                AnalyticsCalculation.Average => $"AVG({value})",
                AnalyticsCalculation.Min => $"MIN({value})",
                _ => $"MAX({value})"
            };
        }

        public string Condition(AnalyticsFilter filter)
        {
            var field = Field(filter.Field);
            string List() => string.Join(", ", (filter.Values is { Count: > 0 } ? filter.Values : filter.Value is null ? [] : [filter.Value]).Select(Add));
            return filter.Operator switch
            {
                AnalyticsFilterOperator.Equal => $"{field} = {Add(filter.Value)}",
                AnalyticsFilterOperator.NotEqual => $"{field} IS NOT {Add(filter.Value)}",
                AnalyticsFilterOperator.Contains => $"{field} LIKE '%' || {Add(Like(filter.Value))} || '%' ESCAPE '\\'",
                AnalyticsFilterOperator.DoesNotContain => $"COALESCE({field}, '') NOT LIKE '%' || {Add(Like(filter.Value))} || '%' ESCAPE '\\'",
                AnalyticsFilterOperator.StartsWith => $"{field} LIKE {Add(Like(filter.Value))} || '%' ESCAPE '\\'",
                AnalyticsFilterOperator.GreaterThan => $"{field} > {Add(filter.Value)}",
                AnalyticsFilterOperator.GreaterThanOrEqual => $"{field} >= {Add(filter.Value)}",
                AnalyticsFilterOperator.LessThan => $"{field} < {Add(filter.Value)}",
                AnalyticsFilterOperator.LessThanOrEqual => $"{field} <= {Add(filter.Value)}",
                AnalyticsFilterOperator.IsEmpty => $"({field} IS NULL OR {field} = '')",
                AnalyticsFilterOperator.IsNotEmpty => $"({field} IS NOT NULL AND {field} <> '')",
                AnalyticsFilterOperator.In => $"{field} IN ({List()})",
                AnalyticsFilterOperator.NotIn => $"({field} IS NULL OR {field} NOT IN ({List()}))",
                _ => throw new AnalyticsClientException($"Unsupported condition {filter.Operator}.")
            };
        }

        private string Register(AnalyticsQueryTable table)
        {
            var found = Table(catalog, table.Table);
            if (!Aliases.TryAdd(table.Alias, found)) throw new AnalyticsClientException($"The alias {table.Alias} is used twice.");
            return Quote(found.Id.Schema) + "." + Quote(found.Id.Name) + " AS " + Quote(table.Alias);
        }

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
