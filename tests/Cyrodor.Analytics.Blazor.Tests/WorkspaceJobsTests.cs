/*
 * Exercises the chart workspace and the charts page with bUnit over a SQLite-backed client.
 * Builder renders AnalyticsWorkspace, picks main.orders (aliased t0) and a Column chart of summed
 * amount by a category field, and Run presses the preview button. Chart output is not read from
 * markup: Model serializes the second argument of the last "render" JS call, and Categories,
 * Values and Series read that JSON. Tests seed and inspect state through the same client the
 * component uses, and saved-chart tests reopen through the "Saved chart" selector.
 */
using System.Text.Json;
using AngleSharp.Dom;
using Bunit;
using Cyrodor.Analytics.Blazor.Components;
using Cyrodor.Analytics.Blazor.Components.Charts;
using Cyrodor.Analytics.Blazor.Pages;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Cut = Bunit.IRenderedComponent<Cyrodor.Analytics.Blazor.Components.AnalyticsWorkspace>;

namespace Cyrodor.Analytics.Blazor.Tests;

/// <summary>The chart workspace's jobs, driven through its controls against the SQLite stand-in.</summary>
public class WorkspaceJobsTests : BunitContext
{
    /// <summary>
    /// Shared by the component and the tests for seeding and checking saved charts.
    /// </summary>
    private readonly SqliteAnalyticsClient _client = new();

    public WorkspaceJobsTests()
    {
        // Loose mode lets the "render" calls succeed without setup while still recording them in
        // Invocations, which Model reads.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IAnalyticsClient>(_client);
    }

    [Fact]
    public void PageOpensWithCatalogAndSavedCharts()
    {
        // Seeded synchronously so the saved chart exists before the page first loads.
        _client.CreateChartAsync(new("Orders by status", null, AnalyticsChartKind.Column, new() { Source = new(new("main", "orders"), "t0") }, new())).Wait();

        var cut = Render<AnalyticsLab>();

        // The count of five matches the five tables offered as starting points.
        cut.WaitForAssertion(() => Assert.Equal("5", cut.Find(".analytics-catalog-count strong").TextContent));
        Assert.Equal("is-current", cut.Find("nav a[href='analytics/charts']").GetAttribute("class"));
        Assert.Equal(["Countries", "Order statuses", "Orders", "Products", "Regions"], cut.FindAll("#analytics-start-table option").Select(o => o.TextContent));
        Assert.Contains("Orders by status", cut.Find("select[aria-label='Saved chart']").TextContent);
    }

    [Fact]
    public void ColumnChartShowsTotalsFromSampleData()
    {
        var cut = Builder("t0|status");

        Run(cut);

        Assert.Equal(["C", "P", "S"], Categories(cut));
        Assert.Equal(["Total Amount: 15062, 11106.25, 50597.25"], Series(cut));
    }

    [Fact]
    public void SplitFieldAndAdditionalSeriesShapeThePreview()
    {
        var cut = Builder("t0|status");
        cut.Find("#analytics-split").Change("t0|country_code");
        Run(cut);
        Assert.Equal("Breakdown Country code", Model(cut).GetProperty("SplitName").GetString());
        // With the country split, each status appears once per country group, so "S" occurs six
        // times; the values still sum to 15062 + 11106.25 + 50597.25 = 76765.5.
        Assert.Equal(6, Categories(cut).Count(c => c == "S"));
        Assert.Equal(76765.5, Values(cut).Sum());

        cut.Find("#analytics-split").Change("");
        // The split is cleared first so the second series shows as its own line.
        Button(cut, "Add series").Click();
        cut.Find("select[aria-label='Series field']").Change("t0|quantity");
        cut.Find("select[aria-label='Series calculation']").Change("Sum");
        Run(cut);
        Assert.Equal(["Total Amount: 15062, 11106.25, 50597.25", "Series 2: 32, 42, 125"], Series(cut));
    }

    [Fact]
    public void ChartFilterPicksValuesLookedUpFromTheService()
    {
        // Status codes are looked up by code in order_statuses, with the name shown as the label.
        _client.SaveReferenceLabelAsync(new() { SourceTable = new("main", "orders"), SourceColumn = "status", Kind = AnalyticsReferenceLabelKind.ReferenceTable,
            LookupTable = new("main", "order_statuses"), KeyColumn = "code", LabelColumn = "name" }).Wait();
        var cut = Builder("t0|status");
        Button(cut, "Add filter").Click();
        cut.Find("select[aria-label='Filter field']").Change("t0|status");

        cut.Find(".analytics-filter-row .analytics-values-trigger").Click();
        // The value list shows labels from the reference table, not the raw codes.
        cut.WaitForAssertion(() => Assert.Equal(["Cancelled", "Pending", "Shipped"], cut.FindAll(".analytics-value-option span").Select(s => s.TextContent)));
        cut.Find(".analytics-values-search input").Input("ship");
        cut.WaitForAssertion(() => Assert.Equal("Shipped", cut.Find(".analytics-value-option span").TextContent));
        cut.Find(".analytics-value-option input").Change(true);
        Run(cut);

        Assert.Equal(["Shipped"], Categories(cut));
        Assert.Equal([50597.25], Values(cut));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void JoinBringsInRelatedTableFields(bool advanced)
    {
        var cut = Builder("t0|status");
        if (advanced) Button(cut, "Advanced").Click();
        Button(cut, advanced ? "Add table" : "Add related data").Click();
        cut.Find(advanced ? "select[aria-label='Join to table']" : "select[aria-label='Related data']").Change("main.products");
        cut.Find("#analytics-category").Change("t1|category");
        Run(cut);

        Assert.Equal(["Electronics", "Furniture", "Stationery"], Categories(cut));
        Assert.Equal([55140.0, 20080.0, 1545.5], Values(cut));
    }

    [Fact]
    public void SortAndLimitOrderAndCutTheResults()
    {
        var cut = Builder("t0|status");
        // Descending by amount with a limit of 2 keeps S (50597.25) and C (15062) and drops P
        // (11106.25).
        Labeled(cut, "Sort results").Change("PrimaryValue");
        Labeled(cut, "Descending order").Change(true);
        Labeled(cut, "Maximum results").Change("2");
        Run(cut);

        Assert.Equal(["S", "C"], Categories(cut));
        Assert.Contains("Showing the first 2 results.", cut.Find(".analytics-limit-note").TextContent);
    }

    [Fact]
    public void SaveReopenRenameNewAndDelete()
    {
        var cut = Builder("t0|status");
        cut.Find("#analytics-split").Change("t0|country_code");
        Run(cut);
        cut.Find("#analytics-title").Input("Revenue by status");
        Button(cut, "Save chart").Click();
        // Saving is asynchronous, so the test waits until the store holds the chart.
        cut.WaitForState(() => _client.GetChartsAsync().Result.Count == 1);
        var id = _client.GetChartsAsync().Result.Single().Id;

        Button(cut, "New chart").Click();
        Assert.Equal("New analysis", cut.Find("#analytics-title").GetAttribute("value"));
        Assert.Empty(cut.FindAll(".analytics-highchart"));

        cut.Find("select[aria-label='Saved chart']").Change(id.ToString());
        cut.WaitForAssertion(() => Assert.Equal("Revenue by status", cut.Find("#analytics-title").GetAttribute("value")));
        // Reopening restores the category, split and value fields.
        Assert.Equal(["t0|status", "t0|country_code", "t0|amount"], new[] { "#analytics-category", "#analytics-split", "#analytics-value" }.Select(s => cut.Find(s).GetAttribute("value")));
        Assert.Equal(76765.5, Values(cut).Sum());

        cut.Find("#analytics-title").Input("Revenue");
        Button(cut, "Save changes").Click();
        cut.WaitForAssertion(() => Assert.Equal("Revenue", _client.GetChartsAsync().Result.Single().Name));
        Assert.Contains("Revenue", cut.Find($"select[aria-label='Saved chart'] option[value='{id}']").TextContent);

        // Delete asks for confirmation through JS, answered yes here.
        JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        Button(cut, "Delete chart").Click();
        cut.WaitForAssertion(() => Assert.Empty(_client.GetChartsAsync().Result));
        Assert.Empty(cut.FindAll($"select[aria-label='Saved chart'] option[value='{id}']"));
        // Deleting the open chart leaves a new, untitled analysis.
        Assert.Equal("New analysis", cut.Find("#analytics-title").GetAttribute("value"));
    }

    [Theory]
    [InlineData("KeyNumber")]
    [InlineData("Gauge")]
    [InlineData("Pie")]
    public void CountChartReopensAsSaved(string kind)
    {
        var cut = Builder("t0|status");
        cut.Find("#analytics-chart-kind").Change(kind);
        // With the value field cleared, the chart counts rows instead.
        cut.Find("#analytics-value").Change("");
        if (kind == "Gauge") cut.Find("#analytics-gauge-maximum").Change("40");
        if (kind == "Pie") cut.Find("#analytics-metric-scope").Change("overall");
        cut.Find("#analytics-title").Input("Count");
        Run(cut);
        // The preview is captured as KPI text or as the raw JSON model so the reopened chart can
        // be compared exactly.
        var preview = kind == "KeyNumber" ? cut.Find(".analytics-kpi").TextContent : Model(cut).GetRawText();
        Button(cut, "Save chart").Click();
        cut.WaitForState(() => _client.GetChartsAsync().Result.Count == 1);

        Button(cut, "New chart").Click();
        cut.Find("select[aria-label='Saved chart']").Change(_client.GetChartsAsync().Result.Single().Id.ToString());
        cut.WaitForAssertion(() => Assert.Equal("Count", cut.Find("#analytics-title").GetAttribute("value")));
        // After reopening, only the gauge shows the category field.
        Assert.Equal(kind == "Gauge", cut.FindAll("#analytics-category").Count == 1);
        Run(cut);
        Assert.Empty(cut.FindAll(".analytics-alert"));
        Assert.Equal(preview, kind == "KeyNumber" ? cut.Find(".analytics-kpi").TextContent : Model(cut).GetRawText());
    }

    [Fact]
    public void BoundChartIdAndOnSavedAreTold()
    {
        var ids = new List<Guid>();
        var saves = 0;
        var cut = Builder("t0|status", p => p.Add(x => x.ChartIdChanged, id => ids.Add(id)).Add(x => x.OnSaved, () => saves++));
        Run(cut);
        Button(cut, "Save chart").Click();
        cut.WaitForAssertion(() => Assert.Equal(1, saves));
        var id = _client.GetChartsAsync().Result.Single().Id;
        Button(cut, "New chart").Click();
        cut.Find("select[aria-label='Saved chart']").Change(id.ToString());
        // The bound id is reported on save, as Guid.Empty on New chart, and again on reopen.
        cut.WaitForAssertion(() => Assert.Equal([id, Guid.Empty, id], ids));
    }

    [Fact]
    public async Task HierarchyDrillGoesDownAndBack()
    {
        var cut = Builder("t0|country_code");
        Labeled(cut, "Click action").Change("Hierarchy");
        Button(cut, "Add next level").Click();
        // Adds region code as the level below the country category.
        cut.Find("select[aria-label='Next hierarchy level']").Change("t0|region_code");
        Run(cut);
        Assert.Equal(["ae", "eg", "gb", "my", "sa", "us"], Categories(cut));

        await Click(cut, "sa");
        cut.WaitForAssertion(() => Assert.Equal(["sa-md", "sa-mk", "sa-ri", "sa-sh"], Categories(cut)));
        Assert.Equal([7650.0, 12622.75, 5631.0, 7058.5], Values(cut));
        // The status line names the clicked value that was drilled into.
        Assert.Equal("sa", cut.Find(".analytics-preview-card p[role=status]").TextContent);

        Button(cut, "Back").Click();
        cut.WaitForAssertion(() => Assert.Equal(["ae", "eg", "gb", "my", "sa", "us"], Categories(cut)));
        // At the top level the Back button is gone.
        Assert.Empty(cut.FindAll("button").Where(b => b.TextContent == "Back"));
    }

    [Fact]
    public async Task ReplacementChartOpensFilteredByTheClickedPoint()
    {
        // The replacement chart sums amount by region code.
        var regions = await _client.CreateChartAsync(new("Regions", null, AnalyticsChartKind.Bar, new()
        {
            Source = new(new("main", "orders"), "t0"),
            Selections = [new(new("t0", "region_code"), AnalyticsCalculation.None, "Region"), new(new("t0", "amount"), AnalyticsCalculation.Sum, "Amount")]
        }, new()));
        var cut = Builder("t0|country_code");
        Labeled(cut, "Click action").Change("ReplaceChart");
        Labeled(cut, "Open this chart").Change(regions.Id.ToString());
        // Retried because the field to filter appears only after the replacement chart is chosen.
        cut.WaitForAssertion(() => Labeled(cut, "Filter its field").Change("t0|country_code"));
        Run(cut);

        await Click(cut, "my");
        cut.WaitForAssertion(() => Assert.Equal("Regions", cut.Find(".analytics-card-heading h3").TextContent));
        Assert.Equal(["my-jh", "my-kl", "my-pg", "my-sl"], Categories(cut));
        Assert.Equal([7500.0, 76.5, 847.5, 11732.0], Values(cut));
        // The preview takes the replacement chart's title and its bar kind.
        Assert.Equal("Bars", cut.Find(".analytics-preview-kind").TextContent);
    }

    [Theory]
    [InlineData("ReferenceTable", "Cancelled", "Shipped")]
    [InlineData("ValueList", "C", "Sent")]
    [InlineData("Provider", "Cancelled", "Shipped")]
    public void ReferenceLabelsNameCodesInThePreview(string kind, string first, string last)
    {
        var cut = Builder("t0|status");
        Run(cut);
        var editor = cut.FindComponent<AnalyticsReferenceLabelEditor>();
        // Editor selects are reached by position; index 1 is the column being labelled.
        editor.FindAll("select")[1].Change("status");
        if (kind == "Provider")
        {
            editor.FindAll("select")[2].Change(kind);
            editor.FindAll("select")[3].Change("order_statuses");
        }
        if (kind == "ValueList")
        {
            editor.FindAll("select")[2].Change(kind);
            editor.FindAll("button").First(b => b.TextContent.Contains("Add value")).Click();
            editor.Find("input[maxlength='2000']").Change("S");
            editor.Find("input[maxlength='500']").Change("Sent");
        }
        editor.FindAll("button").First(b => b.TextContent.Contains("Save field names")).Click();
        cut.WaitForAssertion(() => Assert.Equal([first, kind == "ValueList" ? "P" : "Pending", last], Categories(cut)));

        // Going back to original values shows the raw codes again.
        editor.FindAll("button").First(b => b.TextContent.Contains("Use original values")).Click();
        cut.WaitForAssertion(() => Assert.Equal(["C", "P", "S"], Categories(cut)));
    }

    [Theory]
    [InlineData("Gauge", "Gauge maximum must be greater than its minimum (zero when left empty).")]
    [InlineData("GroupedTable", "Choose at least one column to display inside each group.")]
    public void MistakeShowsOwnMessageAndBuilderKeepsWorking(string kind, string message)
    {
        var cut = Builder("t0|status");
        cut.Find("#analytics-chart-kind").Change(kind);
        if (kind == "Gauge")
        {
            cut.Find("#analytics-gauge-minimum").Change("10");
            cut.Find("#analytics-gauge-maximum").Change("5");
        }
        else cut.Find("#analytics-value").Change("");
        Run(cut);

        Assert.Equal(message, cut.Find(".analytics-alert").TextContent);
        Assert.Empty(cut.FindAll(".analytics-render"));
        cut.Find("#analytics-chart-kind").Change("Column");
        cut.Find("#analytics-value").Change("t0|amount");
        Run(cut);
        Assert.Empty(cut.FindAll(".analytics-alert"));
        Assert.Equal(["C", "P", "S"], Categories(cut));
    }

    private Cut Builder(string category, Action<ComponentParameterCollectionBuilder<AnalyticsWorkspace>>? parameters = null)
    {
        // Every caller sets a title, and extra parameters such as callbacks can be added.
        var cut = Render<AnalyticsWorkspace>(p => { p.Add(x => x.Title, "Charts"); parameters?.Invoke(p); });
        // Waits for the catalog to load before choosing the starting table.
        cut.WaitForAssertion(() => cut.Find("#analytics-start-table").Change("main.orders"));
        cut.Find("#analytics-chart-kind").Change("Column");
        cut.Find("#analytics-category").Change(category);
        cut.Find("#analytics-value").Change("t0|amount");
        cut.Find("#analytics-calculation").Change("Sum");
        return cut;
    }

    /// <summary>
    /// Matches either label, since the button's text changes once a preview exists.
    /// </summary>
    private static void Run(Cut cut) => Button(cut, "Preview chart", "Refresh preview").Click();

    private static Task Click(Cut cut, string value)
    {
        var chart = cut.FindComponent<HighchartsChartRenderer>();
        // The same value is passed as label and value, as if a point had been clicked.
        return chart.InvokeAsync(() => chart.Instance.OnPointSelected(new(value, value)));
    }

    /// <summary>
    /// Matches by substring and takes the first hit, so the text must be specific enough.
    /// </summary>
    private static IElement Button(Cut cut, params string[] texts) =>
        cut.FindAll("button").First(b => texts.Any(b.TextContent.Contains));

    /// <summary>
    /// The first label whose trimmed text starts with the given words; its select or input is
    /// returned.
    /// </summary>
    private static IElement Labeled(Cut cut, string text) =>
        cut.FindAll("label").First(l => l.TextContent.Trim().StartsWith(text)).QuerySelector("select, input")!;

    private JsonElement Model(Cut cut)
    {
        JsonElement model = default;
        // Waits until a render call exists and serializes its second argument so properties can be
        // read by name.
        cut.WaitForAssertion(() => model = JsonSerializer.SerializeToElement(JSInterop.Invocations.Last(i => i.Identifier == "render").Arguments[1]));
        return model;
    }

    private List<string?> Categories(Cut cut) => Model(cut).GetProperty("Categories").EnumerateArray().Select(c => c.GetString()).ToList();

    /// <summary>
    /// Reads only the first series.
    /// </summary>
    private double[] Values(Cut cut) => Model(cut).GetProperty("Series")[0].GetProperty("Data").EnumerateArray().Select(d => d.GetDouble()).ToArray();

    private List<string> Series(Cut cut) => Model(cut).GetProperty("Series").EnumerateArray()
        .Select(s => s.GetProperty("Name").GetString() + ": " + string.Join(", ", s.GetProperty("Data").EnumerateArray().Select(d => d.GetRawText()))).ToList();
}
