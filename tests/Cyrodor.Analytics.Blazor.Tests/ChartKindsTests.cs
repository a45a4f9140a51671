/*
 * Renders AnalyticsChart under bUnit and checks, for each chart kind, either the model passed to
 * the last JS "render" call or the single role=alert message shown instead. Frame builds a data
 * frame whose cells are JSON elements. Query marks the first `start` selections as groupings and
 * the rest as sums, and Chart wires both in with the title "T". Model reads the most recent
 * "render" invocation, so a chart must be rendered before it is called. One test drives the full
 * workspace against a SqliteAnalyticsClient.
 */
using System.Globalization;
using System.Text.Json;
using Bunit;
using Cyrodor.Analytics.Blazor.Components;
using Cyrodor.Analytics.Blazor.Components.Charts;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Stubs;
using Microsoft.Extensions.DependencyInjection;
using static Cyrodor.Analytics.Contracts.AnalyticsChartKind;

namespace Cyrodor.Analytics.Blazor.Tests;

/// <summary>Every chart kind of the picker through AnalyticsChart: the model it sends to Highcharts, or the message it shows.</summary>
public class ChartKindsTests : BunitContext
{
    /// <summary>
    /// Loose mode lets JS calls that have no setup return defaults while still being recorded. The
    /// invariant culture keeps the numbers in serialized models and in parsed test data the same on
    /// every machine.
    /// </summary>
    public ChartKindsTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void EveryPickerKindDraws()
    {
        // Distinct stops enum members that share a value from being checked twice. Each kind gets
        // a frame shaped for it: one cell for a key number, two grouping columns plus a weight for
        // Sankey, one grouping plus one measure for single-series kinds, and two measures for the
        // rest.
        foreach (var kind in Enum.GetValues<AnalyticsChartKind>().Distinct())
        {
            var (frame, start) = kind switch
            {
                KeyNumber => (Frame("Total", [[9]]), 0),
                Sankey => (Frame("From,To,Orders", [["sa", "S", 2], ["my", "C", 1]]), 2),
                Gauge or Pie or Donut or HalfDonut or AnimatedPie or PackedBubbles or BarRace or SpiderWeb or MasterDetail or WorldMap or SaudiHeatmap or MalaysiaHeatmap or FolioWorldMap
                    => (Frame("Country,Amount", [["sa", 5], ["my", 7]]), 1),
                _ => (Frame("Country,Amount,Quantity", [["sa", 5, 1], ["my", 7, 2]]), 1)
            };
            // The gauge maximum is passed to every kind because Gauge shows an alert when none is
            // set.
            var cut = Chart(kind, frame, start, new() { GaugeMaximum = 10 });

            Assert.Empty(cut.FindAll("[role=alert]"));
            // Tables and the key number render HTML rather than a model. Every other kind must
            // send its lower-cased enum name, so StackedColumns must send "stackedcolumns".
            if (kind is Table or GroupedTable or KeyNumber) Assert.NotEmpty(cut.FindAll("table, .analytics-kpi"));
            else Assert.Equal(kind.ToString().ToLowerInvariant(), Model().GetProperty("Kind").GetString());
        }
    }

    [Theory]
    [InlineData(Column, "Country,Amount,Quantity", 1, "column|sa,my|Amount=5,7;Quantity=1,2")]
    [InlineData(StackedColumns, "Country,Status,Amount", 2, "stackedcolumns|sa,my|split S,C|Amount=1,2")]
    [InlineData(Pie, "Status,Orders", 1, "pie|sa,my|Orders=5,7")]
    [InlineData(WorldMap, "Country,Amount", 1, "worldmap|Saudi Arabia,my|keys sa,my|Amount=5,7")]
    [InlineData(Sankey, "From,To,Orders", 2, "sankey|sa,my|links sa>S:1,my>C:2|Orders=1,2")]
    [InlineData(Gauge, "Amount", 0, "gauge|T|overall|Amount=5")]
    [InlineData(Bullet, "Country,Actual,Target", 1, "bullet|sa,my|Actual=5,7;Target=1,2")]
    [InlineData(SpiderWeb, "Country,Amount,Quantity", 1, "spiderweb|sa,my|Amount=5,7;Quantity=1,2")]
    [InlineData(ForceBars, "Country,Gain,Loss", 1, "forcebars|sa,my|Gain=5,7;Loss=1,2")]
    public void ChartFamilySendsKindCategoriesAndSeries(AnalyticsChartKind kind, string columns, int start, string expected)
    {
        var names = columns.Split(',');
        // Rows are picked by shape and then cut to the column count. One column gives a single
        // cell 5. Start 2 gives two grouping columns with weights 1 and 2. Anything else gives a
        // grouping plus 5,7 and 1,2, so Pie with "Status,Orders" keeps ["sa",5] and ["my",7].
        object?[][] rows = names.Length == 1 ? [[5]] : start == 2 ? [["sa", "S", 1], ["my", "C", 2]] : [["sa", 5, 1], ["my", 7, 2]];
        var frame = Frame(columns, rows.Select(r => r.Take(names.Length).ToArray()).ToArray());
        // Only WorldMap gets a value label for "sa". Its categories then read "Saudi Arabia,my",
        // while CategoryValues keep the raw keys "sa,my".
        if (kind == WorldMap) frame = frame with { Columns = [new("Country") { ValueLabels = new Dictionary<string, string> { ["sa"] = "Saudi Arabia" } }, frame.Columns[1]] };

        Chart(kind, frame, start, new() { GaugeMaximum = 10 });

        var model = Model();
        // The expected text is kind|categories, then any optional parts, then the series, all
        // joined by "|".
        var parts = new List<string?> { model.GetProperty("Kind").GetString(), Join(model, "Categories") };
        var keys = Join(model, "CategoryValues");
        // Keys are listed only when they differ from the shown categories, and never for Gauge,
        // whose expected text has no keys part.
        if (keys != parts[1] && kind != Gauge) parts.Add("keys " + keys);
        if (model.GetProperty("OverallMetric").GetBoolean()) parts.Add("overall");
        // SplitCategories counts only when it is a JSON array, not null. For StackedColumns the
        // second grouping column supplies "S,C".
        if (model.GetProperty("SplitCategories").ValueKind == JsonValueKind.Array) parts.Add("split " + Join(model, "SplitCategories"));
        if (model.GetProperty("Relationships").ValueKind == JsonValueKind.Array)
            parts.Add("links " + string.Join(",", model.GetProperty("Relationships").EnumerateArray().Select(r => $"{r.GetProperty("From")}>{r.GetProperty("To")}:{r.GetProperty("Weight")}")));
        // Each series becomes Name=data joined by ";". Column, for example, gives
        // "Amount=5,7;Quantity=1,2".
        parts.Add(string.Join(";", model.GetProperty("Series").EnumerateArray().Select(s => $"{s.GetProperty("Name")}={string.Join(",", s.GetProperty("Data").EnumerateArray())}")));
        Assert.Equal(expected, string.Join("|", parts));
    }

    [Fact]
    public void PointClickReachesHandlerWithLabelAndKey()
    {
        AnalyticsChartPointSelection? selected = null;
        var frame = Frame("Country,Amount", [["sa", 5]]) with { Columns = [new("Country") { ValueLabels = new Dictionary<string, string> { ["sa"] = "Saudi Arabia" } }, new("Amount")] };
        var cut = Render<AnalyticsChart>(p => p.Add(x => x.Kind, Pie).Add(x => x.Frame, frame).Add(x => x.Query, Query(1, 2))
            .Add(x => x.PointSelected, (AnalyticsChartPointSelection s) => selected = s));
        // The test requires the third argument of the render call to be present before it
        // simulates a point click.
        var render = JSInterop.Invocations.Last(i => i.Identifier == "render");
        Assert.NotNull(render.Arguments[2]);

        var chart = cut.FindComponent<HighchartsChartRenderer>();
        // The renderer callback is invoked on the component's dispatcher, as the JS side would
        // call it, and the test waits for it to finish.
        chart.InvokeAsync(() => chart.Instance.OnPointSelected(new("Saudi Arabia", "sa"))).Wait();

        Assert.Equal(new AnalyticsChartPointSelection("Saudi Arabia", "sa"), selected);
    }

    [Theory]
    [InlineData(Pie, "S:5,C:-1", 1, "", "Slices, bubbles and relationship weights cannot have negative values.")]
    [InlineData(Column, "S:5,C:-1", 1, "", null)]
    [InlineData(Pie, "S:5:1,C:2:1", 1, "", "This chart needs 1 numeric series. Update its configuration.")]
    [InlineData(Bullet, "S:5,C:2", 1, "", "This chart needs two numeric series. Add the target or second series.")]
    [InlineData(Bullet, "S:5:1:1,C:2:1:1", 1, "", "This chart needs 2 numeric series. Update its configuration.")]
    [InlineData(Column, "S", 1, "", "This chart needs one or more numeric series. Update its configuration.")]
    [InlineData(Gauge, "S:5", 1, "", "Set a gauge maximum to define an independent comparison scale.")]
    [InlineData(Gauge, "S:5", 1, "min 20 max 10", "Gauge maximum must be greater than its minimum (zero when left empty).")]
    [InlineData(Gauge, "5,7", 0, "max 10", "Use one overall calculation for this chart, without category grouping.")]
    [InlineData(Gauge, "S:null", 1, "max 10", "No calculated value is available. Adjust the chart filters or choose a calculation with data.")]
    [InlineData(Column, "S:5,C:0", 1, "log", "All plotted values must be greater than zero for a logarithmic scale.")]
    [InlineData(LogarithmicLine, "S:5,C:0", 1, "", "All plotted values must be greater than zero for a logarithmic scale.")]
    [InlineData(ColumnLine, "S:5:0,C:2:1", 1, "log2", "All plotted values must be greater than zero for a logarithmic scale.")]
    [InlineData(Column, "S:x", 1, "", "Choose numeric calculations or counts for the chart values.")]
    [InlineData(Sankey, "sa:S:-1", 2, "", "Choose a source field, a target field, and one non-negative numeric measure for this relationship chart.")]
    public void KindRejectsDataItCannotDraw(AnalyticsChartKind kind, string data, int start, string options, string? message)
    {
        // Rows are split by commas and cells by colons. "null" becomes null, invariant-culture
        // numbers become doubles, and anything else stays text. "S:5:1,C:2:1" becomes
        // [["S",5,1],["C",2,1]].
        var rows = data.Split(',').Select(r => r.Split(':').Select(v => v == "null" ? null : double.TryParse(v, CultureInfo.InvariantCulture, out var n) ? (object)n : v).ToArray()).ToArray();
        var presentation = new AnalyticsChartPresentation();
        // Options are whole words, so "log2" does not match "log". The word "max" or "min" takes
        // the next word as its number. "log" makes the primary Y axis logarithmic. "log2" makes
        // the secondary axis logarithmic and moves selection 2 onto axis 1.
        var words = options.Split(' ');
        if (words.Contains("max")) presentation.GaugeMaximum = double.Parse(words[Array.IndexOf(words, "max") + 1]);
        if (words.Contains("min")) presentation.GaugeMinimum = double.Parse(words[Array.IndexOf(words, "min") + 1]);
        if (words.Contains("log")) presentation.YAxis.Scale = AnalyticsAxisScale.Logarithmic;
        if (words.Contains("log2")) (presentation.SecondaryYAxis.Scale, presentation.Series) = (AnalyticsAxisScale.Logarithmic, [new() { SelectionIndex = 2, YAxis = 1 }]);

        // Columns are named C0, C1 and so on, one for each cell of the first row, so every row
        // must have the same cell count.
        var cut = Chart(kind, Frame(string.Join(",", rows[0].Select((_, i) => $"C{i}")), rows), start, presentation);

        // There must be at most one alert, and a null message means no alert at all. A render call
        // must happen exactly when there is no message.
        Assert.Equal(message, cut.FindAll("[role=alert]").SingleOrDefault()?.TextContent);
        Assert.Equal(message is null, JSInterop.Invocations.Any(i => i.Identifier == "render"));
    }

    [Fact]
    public void GroupedTablePreviewsRawValuesInTheWorkspace()
    {
        // The workspace runs against the SQLite stub. The first WaitForAssertion retries until the
        // start-table select has loaded and accepts "main.orders".
        Services.AddSingleton<IAnalyticsClient>(new SqliteAnalyticsClient());
        var cut = Render<AnalyticsWorkspace>();
        cut.WaitForAssertion(() => cut.Find("#analytics-start-table").Change("main.orders"));
        cut.Find("#analytics-chart-kind").Change("GroupedTable");
        cut.Find("#analytics-category").Change("t0|country_code");
        cut.Find("#analytics-value").Change("t0|amount");

        cut.FindAll("button").First(b => b.TextContent.Contains("Preview chart")).Click();

        // The preview query runs asynchronously, so the test waits until six grouped rows from the
        // stub data appear.
        cut.WaitForAssertion(() => Assert.Equal(6, cut.FindAll(".analytics-grouped-table details").Count));
        Assert.Empty(cut.FindAll(".analytics-alert"));
    }

    private IRenderedComponent<AnalyticsChart> Chart(AnalyticsChartKind kind, AnalyticsDataFrame frame, int start, AnalyticsChartPresentation presentation) =>
        Render<AnalyticsChart>(p => p.Add(x => x.Kind, kind).Add(x => x.Frame, frame).Add(x => x.Title, "T").Add(x => x.Presentation, presentation).Add(x => x.Query, Query(start, frame.Columns.Count)));

    /// <summary>
    /// Only argument 1 of the latest "render" call is read, serialized back to JSON so properties
    /// can be inspected by name. Last throws if nothing was rendered.
    /// </summary>
    private JsonElement Model() => JsonSerializer.SerializeToElement(JSInterop.Invocations.Last(i => i.Identifier == "render").Arguments[1]);

    private static string Join(JsonElement model, string name) => string.Join(",", model.GetProperty(name).EnumerateArray().Select(v => v.GetString()));

    /// <summary>
    /// Every cell, null included, is serialized to a JsonElement, so a null cell becomes a JSON
    /// null element rather than a missing value.
    /// </summary>
    private static AnalyticsDataFrame Frame(string columns, object?[][] rows) =>
        new(columns.Split(',').Select(c => new AnalyticsResultColumn(c)).ToList(), rows.Select(r => (IReadOnlyList<JsonElement?>)r.Select(v => (JsonElement?)JsonSerializer.SerializeToElement(v)).ToList()).ToList(), false);

    /// <summary>Leading grouping selections, then calculated values, as the workspace builds them.</summary>
    private static AnalyticsQuery Query(int start, int count) => new()
    {
        Source = new(new("main", "orders"), "t0"),
        Selections = Enumerable.Range(0, count).Select(i => new AnalyticsSelection(new("t0", $"c{i}"), i < start ? AnalyticsCalculation.None : AnalyticsCalculation.Sum, $"c{i}")).ToList()
    };
}
