/*
 * Exercises the drilldown engine and the dashboard filter engine, discovery and selection helper
 * against one shared catalog of Orders and Customers tables. Query builds the base query:
 * dbo.Orders as "o", grouped and sorted by Status, summing Amount, and optionally left-joined to
 * Customers as "c". Filter makes automatic-match filters, each with a fresh id. Show turns each
 * resulting AnalyticsFilter into "alias.column op value" text so the results can be compared as
 * strings. Several tests assert that the same query instance comes back when no condition applies.
 */
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;
using Cyrodor.Analytics.Core.Drilldown;
using static Cyrodor.Analytics.Contracts.AnalyticsFieldType;
using static Cyrodor.Analytics.Contracts.AnalyticsFilterOperator;

namespace Cyrodor.Analytics.Blazor.Tests;

public class CoreRulesTests
{
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void HierarchyQuerySwapsCategoryToLevelAndFiltersOnPath(int depth)
    {
        // At depth 0 the path is empty and the category becomes Region. At depth 1 the path holds
        // Region and the category becomes City. The filter uses the entry's third value "N", not
        // the label "North". The last three asserts require the input query to stay unchanged.
        var query = Query();
        AnalyticsDrilldownLevel[] levels = [new() { Field = new("o", "Region"), Name = "Region" }, new() { Field = new("o", "City"), Name = "City" }];
        var path = levels.Take(depth).Select(level => new AnalyticsDrillPathEntry(level.Field, "North", "N")).ToList();

        var result = AnalyticsDrilldownEngine.BuildHierarchyQuery(query, levels, path);

        Assert.Equal(new AnalyticsSelection(levels[depth].Field, AnalyticsCalculation.None, levels[depth].Name), result.Selections[0]);
        Assert.Equal(query.Selections[1], result.Selections[1]);
        Assert.Equal(levels[depth].Name, result.Sorts.Single().SelectionName);
        Assert.Equal(path.Select(entry => $"o.{entry.Field.Column} == N"), result.Filters.Select(Show));
        Assert.Equal("Status", query.Selections[0].Name);
        Assert.Equal("Status", query.Sorts.Single().SelectionName);
        Assert.Empty(query.Filters);
    }

    [Fact]
    public void ReplacementQueryAddsEqualityFilter()
    {
        // The existing Amount filter must stay first, and the equality filter on Status is
        // appended after it.
        var query = Query() with { Filters = [new(new("o", "Amount"), GreaterThan, "5", null)] };

        var result = AnalyticsDrilldownEngine.BuildReplacementQuery(query, new("o", "Status"), "Open");

        Assert.Equal(["o.Amount > 5", "o.Status == Open"], result.Filters.Select(Show));
    }

    [Theory]
    [InlineData("status", Text, null, "o.Status,c.Status")]
    [InlineData("STATUS", Text, "Customers", "c.Status")]
    [InlineData("Status", Number, null, "")]
    [InlineData("Status", Text, "Products", "")]
    public void AutomaticFilterTargetsColumnsOfSameNameTypeAndTable(string column, AnalyticsFieldType type, string? table, string expected)
    {
        // The rows cover four cases. Column names match regardless of case, and the "DBO" schema
        // matches "dbo". A different field type finds no target. A table outside the query finds
        // no target. Query(join: true) brings Customers in as "c", so an unrestricted Status
        // filter reaches both tables.
        var filter = Filter(column, type) with { MatchTable = table is null ? null : new("DBO", table) };

        var targets = AnalyticsDashboardFilterEngine.ResolveTargets(filter, [new(ItemId, Query(join: true))], Catalog);

        Assert.Equal(expected, string.Join(",", targets.Select(target => $"{target.Field.TableAlias}.{target.Field.Column}")));
    }

    [Fact]
    public void ExplicitFilterTargetsOnlyPresentCharts()
    {
        AnalyticsDashboardFilterTarget kept = new(ItemId, new("o", "Status"));
        // The second target names a chart id that is not in Charts, so only the kept target may
        // remain.
        var filter = Filter("Status") with { Mode = AnalyticsDashboardFilterMode.Chart, Targets = [kept, new(Guid.NewGuid(), new("o", "Status"))] };

        Assert.Equal([kept], AnalyticsDashboardFilterEngine.ResolveTargets(filter, Charts, Catalog));
    }

    [Theory]
    [InlineData(Text, "Status", In, "A,B", null, null, false, "o.Status in A,B")]
    [InlineData(Text, "Status", NotIn, "A", null, null, false, "o.Status not in A")]
    [InlineData(Date, "OrderDate", In, null, "2024-01-01", "2024-01-31", false, "o.OrderDate >= 2024-01-01; o.OrderDate < 2024-02-01")]
    [InlineData(Number, "Amount", In, null, "10", "20", false, "o.Amount >= 10; o.Amount <= 20")]
    [InlineData(Text, "Status", IsEmpty, null, null, null, true, "o.Status is empty")]
    [InlineData(Text, "Status", IsEmpty, null, null, null, false, "")]
    [InlineData(Number, "Amount", In, null, "20", "10", false, "")]
    public void ApplyAddsConditionsOfSelection(AnalyticsFieldType type, string column, AnalyticsFilterOperator op, string? values, string? from, string? to, bool enabled, string expected)
    {
        // In the date case the inclusive end 2024-01-31 becomes "< 2024-02-01", while numeric
        // bounds stay inclusive on both ends. IsEmpty applies only when the selection is enabled.
        // A reversed number range adds nothing.
        var filter = Filter(column, type, op);
        var query = Query();
        AnalyticsDashboardFilterSelection selection = new(null, values?.Split(',').ToList(), from, to, "custom", enabled);

        var result = AnalyticsDashboardFilterEngine.Apply(ItemId, query, [filter], new Dictionary<Guid, AnalyticsDashboardFilterSelection> { [filter.Id] = selection }, Charts, Catalog);

        // An empty expectation means the engine must return the very same query object, not an
        // equal copy.
        if (expected == "") Assert.Same(query, result);
        else Assert.Equal(expected, string.Join("; ", result.Filters.Select(Show)));
    }

    [Fact]
    public void ApplyLeavesQueryOfUntargetedItemUnchanged()
    {
        var filter = Filter("Status");
        var query = Query();
        var selections = new Dictionary<Guid, AnalyticsDashboardFilterSelection> { [filter.Id] = new(Values: ["A"]) };

        // A fresh id is not among the Charts items, so the filter has no target there and the
        // query comes back as the same instance.
        Assert.Same(query, AnalyticsDashboardFilterEngine.Apply(Guid.NewGuid(), query, [filter], selections, Charts, Catalog));
    }

    [Theory]
    [InlineData(Text, 101, null, null, "Choose no more than 100 values.")]
    [InlineData(Text, 100, null, null, null)]
    [InlineData(Date, 0, "2024-02-01", "2024-01-31", "The start date must be on or before the end date.")]
    [InlineData(Number, 0, "20", "10", "The minimum must not exceed the maximum.")]
    [InlineData(Number, 0, "abc", null, "Enter valid numeric bounds.")]
    [InlineData(Number, 0, "10", "", null)]
    public void ValidateReportsFirstProblem(AnalyticsFieldType type, int count, string? from, string? to, string? expected)
    {
        // The rows give the limits: 100 values pass, 101 fail, and an empty upper bound with a
        // valid lower bound passes.
        AnalyticsDashboardFilterSelection selection = new(Values: count > 0 ? [.. Enumerable.Range(0, count).Select(i => $"v{i}")] : null, From: from, To: to);

        Assert.Equal(expected, AnalyticsDashboardFilterSelectionHelper.Validate(Filter("Column", type), selection));
    }

    [Fact]
    public void DatePresetsCoverTheirDays()
    {
        // Every expected range includes both ends, so last7days runs from today minus 6 through
        // today, which is seven days. An unknown preset such as "yesterday" must throw
        // ArgumentException.
        var today = DateOnly.FromDateTime(System.DateTime.Today);
        var last = today.AddMonths(-1);
        (DateOnly, DateOnly) Month(DateOnly day) => (new(day.Year, day.Month, 1), new(day.Year, day.Month, System.DateTime.DaysInMonth(day.Year, day.Month)));
        var expected = new Dictionary<string, (DateOnly, DateOnly)>
        {
            ["today"] = (today, today),
            ["last7days"] = (today.AddDays(-6), today),
            ["last30days"] = (today.AddDays(-29), today),
            ["thismonth"] = Month(today),
            ["lastmonth"] = Month(last),
            ["thisyear"] = (new(today.Year, 1, 1), new(today.Year, 12, 31))
        };

        foreach (var (preset, range) in expected)
        {
            var (from, to) = AnalyticsDashboardFilterSelectionHelper.ResolveDateRange(new(DatePreset: preset));
            // The preset name sits in the compared tuple so that a failing assert shows which
            // preset went wrong.
            Assert.Equal((preset, range.Item1, range.Item2), (preset, from!.Value, to!.Value));
        }
        Assert.Throws<ArgumentException>(() => AnalyticsDashboardFilterSelectionHelper.ResolveDateRange(new(DatePreset: "yesterday")));
    }

    [Theory]
    [InlineData(Text, AnalyticsFilterControlKind.ValueList)]
    [InlineData(Date, AnalyticsFilterControlKind.DateRange)]
    [InlineData(Number, AnalyticsFilterControlKind.NumberRange)]
    [InlineData(Binary, AnalyticsFilterControlKind.SpecificCondition)]
    public void AutomaticControlFollowsFieldType(AnalyticsFieldType type, AnalyticsFilterControlKind expected)
        => Assert.Equal(expected, AnalyticsDashboardFilterSelectionHelper.GetControlKind(Filter("Column", type)));

    [Fact]
    public void DiscoveredIdsAreStablePerColumn()
    {
        // Discovering twice must give the same id, and a different grouping column must give a
        // different id. The charts yield exactly one filter, on the grouping column Status.
        var first = AnalyticsDashboardFilterDiscovery.Discover(Charts, Catalog);
        var again = AnalyticsDashboardFilterDiscovery.Discover(Charts, Catalog);
        var other = AnalyticsDashboardFilterDiscovery.Discover([new(ItemId, Query("CustomerId"))], Catalog);

        Assert.Equal("Status", first.Single().MatchColumn);
        Assert.Equal(first.Single().Id, again.Single().Id);
        Assert.NotEqual(first.Single().Id, other.Single().Id);
    }

    [Fact]
    public void ResolveFiltersLetsStoredReplaceAutomaticAndDropsUnreachable()
    {
        // The stored filter is a renamed copy of the first discovered filter and keeps its id, so
        // it must take that filter's place. The extra Amount filter survives. "Missing" names no
        // catalog column, so it is dropped.
        var automatic = AnalyticsDashboardFilterDiscovery.Discover(Charts, Catalog).Append(Filter("Amount", Number)).Append(Filter("Missing"));
        var stored = automatic.First() with { Name = "Mine" };

        var result = AnalyticsDashboardFilterDiscovery.ResolveFilters([stored], Charts, Catalog, automatic);

        Assert.Equal(["Mine", "Amount"], result.Select(filter => filter.Name));
    }

    [Fact]
    public void MainFiltersKeepMainAndUsedFieldsButNotMore()
    {
        AnalyticsDashboardFilter[] filters =
        [
            Filter("Amount", Number, placement: AnalyticsFilterPlacement.Main),
            Filter("Status", placement: AnalyticsFilterPlacement.More),
            Filter("Status"),
            Filter("Amount", Number)
        ];

        // Expected: the Main Amount filter is kept, the More Status filter is dropped, the
        // automatic Status filter is kept and the automatic Amount filter is dropped.
        Assert.Equal([filters[0], filters[2]], AnalyticsDashboardFilterDiscovery.MainFilters(filters, Charts, Catalog));
    }

    /// <summary>
    /// This random id is shared within a run by Charts, the filter targets and the Apply calls, so
    /// they all refer to the same chart.
    /// </summary>
    private static readonly Guid ItemId = Guid.NewGuid();

    private static readonly AnalyticsCatalog Catalog = new(
    [
        Table("Orders", ("Status", Text), ("Amount", Number), ("OrderDate", Date), ("CustomerId", Number)),
        Table("Customers", ("Id", Number), ("Status", Text))
    ], [], null, 1000);

    /// <summary>
    /// A new one-item list over the default query is built on each access.
    /// </summary>
    private static IReadOnlyList<AnalyticsDashboardChartQuery> Charts => [new(ItemId, Query())];

    private static AnalyticsTable Table(string name, params (string Name, AnalyticsFieldType Type)[] columns)
        => new(new("dbo", name), name, [.. columns.Select(c => new AnalyticsColumn(c.Name, c.Name, c.Type, "", false, null))], true);

    /// <summary>
    /// With join set, o.CustomerId is joined to c.Id through a left join. The sort always follows
    /// the category column.
    /// </summary>
    private static AnalyticsQuery Query(string category = "Status", bool join = false) => new()
    {
        Source = new(new("dbo", "Orders"), "o"),
        Joins = join ? [new("o", "CustomerId", new(new("dbo", "Customers"), "c"), "Id", AnalyticsJoinKind.Left)] : [],
        Selections = [new(new("o", category), AnalyticsCalculation.None, category), new(new("o", "Amount"), AnalyticsCalculation.Sum, "Total")],
        Sorts = [new(category, true)]
    };

    /// <summary>
    /// A new Guid on each call means no two Filter results share an id. The column serves as both
    /// the name and the match column.
    /// </summary>
    private static AnalyticsDashboardFilter Filter(string column, AnalyticsFieldType type = Text, AnalyticsFilterOperator op = In,
        AnalyticsFilterPlacement placement = AnalyticsFilterPlacement.Automatic)
        => new(Guid.NewGuid(), column, null, AnalyticsDashboardFilterMode.AutoMatch, column, type, op, [], null, AnalyticsFilterControlKind.Automatic, placement);

    private static string Show(AnalyticsFilter filter)
    {
        var op = filter.Operator switch
        {
            Equal => "==", GreaterThan => ">", GreaterThanOrEqual => ">=", LessThan => "<", LessThanOrEqual => "<=",
            In => "in", NotIn => "not in", IsEmpty => "is empty", _ => filter.Operator.ToString()
        };
        // A single Value wins over the Values list. TrimEnd drops the trailing space left when
        // neither is set, as for "o.Status is empty".
        return $"{filter.Field.TableAlias}.{filter.Field.Column} {op} {filter.Value ?? string.Join(",", filter.Values ?? [])}".TrimEnd();
    }
}
