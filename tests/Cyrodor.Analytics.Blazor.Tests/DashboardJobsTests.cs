/*
 * Exercises the dashboard studio end to end by rendering AnalyticsDashboardStudio with bUnit over
 * a SQLite-backed analytics client. The component is handed a DispatchProxy spy that forwards
 * every call to the same stub the tests use to seed charts and dashboards and to read saved state
 * back. Each test builds its fixtures through Chart, Dashboard and OpenSales, opens a dashboard by
 * clicking its library card, and then drives buttons, inputs and callbacks. The outcome is checked
 * as flattened strings from Tables, Chips, Slots and Labels, and, where something was saved,
 * against the dashboard stored in the stub.
 */
using System.Reflection;
using AngleSharp.Dom;
using Bunit;
using Cyrodor.Analytics.Blazor.Components;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Stubs;
using Microsoft.Extensions.DependencyInjection;
using static Cyrodor.Analytics.Contracts.AnalyticsCalculation;
using Cut = Bunit.IRenderedComponent<Cyrodor.Analytics.Blazor.Components.AnalyticsDashboardStudio>;

namespace Cyrodor.Analytics.Blazor.Tests;

/// <summary>The dashboard studio's jobs, driven through its controls against the SQLite stand-in.</summary>
public class DashboardJobsTests : BunitContext
{
    /// <summary>Stand-in wrapper around the SQLite stub: records each query and serves value lists three to a page.</summary>
    public class Spy : DispatchProxy
    {
        /// <summary>
        /// The object every intercepted call is forwarded to; it must be set right after
        /// DispatchProxy.Create, which builds the proxy with no arguments, and before the component
        /// makes its first call.
        /// </summary>
        public SqliteAnalyticsClient Inner { get; set; } = null!;
        /// <summary>
        /// Queries in arrival order, so tests can count them: two after a two-chart dashboard
        /// loads, four after one refresh.
        /// </summary>
        public List<AnalyticsQuery> Queries { get; } = [];

        /// <summary>
        /// Only the first argument is examined; the method that was called plays no part in
        /// recording or rewriting.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Any call whose first argument is an AnalyticsQuery is recorded, whichever client
            // method receives it.
            if (args?.FirstOrDefault() is AnalyticsQuery query) Queries.Add(query);
            // Only value-list requests without SelectedValues are cut to three per page, by
            // rewriting args in place before forwarding. Six country codes therefore arrive as ae,
            // eg, gb and then the rest after "load more", while lookups of already selected values
            // keep their own page size.
            if (args?.FirstOrDefault() is AnalyticsFilterValuesRequest { SelectedValues: null } request) args[0] = request with { PageSize = 3 };
            // Reflection invocation wraps an exception from the stub in TargetInvocationException
            // before it reaches the component.
            return method!.Invoke(Inner, args);
        }
    }

    /// <summary>
    /// One stub per test class instance, shared by the seeding helpers, the read-back assertions
    /// and, through the proxy, the component.
    /// </summary>
    private readonly SqliteAnalyticsClient _stub = new();
    private readonly Spy _spy;

    public DashboardJobsTests()
    {
        // The proxy's runtime type derives from Spy, so the cast through object reaches its
        // recording state.
        var client = DispatchProxy.Create<IAnalyticsClient, Spy>();
        _spy = (Spy)(object)client;
        _spy.Inner = _stub;
        // Loose mode answers unplanned JS calls with defaults instead of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Every confirm prompt answers yes, so Delete proceeds without interaction.
        JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        // Registered as IAnalyticsClient, the static type of client, so the component talks to the
        // proxy rather than straight to the stub.
        Services.AddSingleton(client);
        Services.AddSingleton(_stub);
    }

    /// <summary>
    /// Full, unfiltered table text of the two base charts, in the "cell cell" rows joined by "|"
    /// that Tables produces; tests compare against these after every reset or clear.
    /// </summary>
    private const string AllCountries = "ae 7.9K|eg 2.6K|gb 409.5|my 20.2K|sa 33K|us 12.8K", AllCategories = "Electronics 16|Furniture 10|Stationery 14";

    /// <summary>
    /// Queries main.orders as alias "o", sorted ascending by the first selection's name, so at
    /// least one selection is required.
    /// </summary>
    private static AnalyticsQuery Orders(params AnalyticsSelection[] selections) =>
        new() { Source = new(new("main", "orders"), "o"), Selections = [.. selections], Sorts = [new(selections[0].Name, false)] };

    /// <summary>
    /// Groups orders by country code and sums the amount.
    /// </summary>
    private static readonly AnalyticsQuery ByCountry = Orders(new(new("o", "country_code"), None, "Country"), new(new("o", "amount"), Sum, "Amount"));

    /// <summary>
    /// Inner-joins products as "p" on o.product_id = p.id and counts orders per category; Count
    /// takes no field, hence the null.
    /// </summary>
    private static readonly AnalyticsQuery ByCategory = Orders(new(new("p", "category"), None, "Category"), new(null, Count, "Orders")) with
    {
        Joins = [new("o", "product_id", new(new("main", "products"), "p"), "id", AnalyticsJoinKind.Inner)]
    };

    /// <summary>
    /// Saved as a Table chart so its results render as tbody rows that Tables can read.
    /// </summary>
    private Task<AnalyticsChartDefinition> Chart(string name, AnalyticsQuery query, AnalyticsChartPresentation? presentation = null) =>
        _stub.CreateChartAsync(new(name, null, AnalyticsChartKind.Table, query, presentation ?? new()));

    /// <summary>A dashboard holding the charts (each six columns wide) and the stored filters.</summary>
    private async Task<AnalyticsDashboard> Dashboard(string name, AnalyticsChartDefinition[] charts, params AnalyticsDashboardFilter[] filters)
    {
        // The dashboard is created empty, and its items and filters are attached by a second
        // update; the updated dashboard is returned.
        var dashboard = await _stub.CreateDashboardAsync(new(name, null, false));
        // Each item gets a fresh id, a layout order equal to its index, width six, zero margins
        // and one fixed title style.
        var items = charts.Select((chart, order) => new AnalyticsDashboardItem(Guid.NewGuid(), AnalyticsDashboardItemKind.Chart, chart.Name, chart.Id,
            chart.Kind, chart.Query, new(order, 6, 0, 0), new("#35415a", 16, "600", "inherit", false), chart.Presentation)).ToList();
        return await _stub.UpdateDashboardAsync(dashboard.Id, new(name, null, false, items, filters));
    }

    private Cut Open(string name)
    {
        // Clicking goes through WaitForAssertion because the library loads asynchronously; Single
        // fails if more than one card contains the name.
        var cut = Render<AnalyticsDashboardStudio>();
        cut.WaitForAssertion(() => cut.FindAll(".analytics-dashboard-library-card").Single(card => card.TextContent.Contains(name)).Click());
        // Once a dashboard is open, the page heading shows its name.
        cut.WaitForAssertion(() => Assert.Equal(name, cut.Find("h2").TextContent));
        return cut;
    }

    /// <summary>
    /// Matches the trimmed text or the aria-label and takes the first match, so icon-only buttons
    /// can be found by their label.
    /// </summary>
    private static IElement Button(Cut cut, string text) =>
        cut.FindAll("button").First(button => button.TextContent.Trim() == text || button.GetAttribute("aria-label") == text);

    /// <summary>The rows of each chart card's table, as "cell cell" text joined by "|".</summary>
    private static string[] Tables(Cut cut) => [.. cut.FindAll(".analytics-dashboard-card").Select(card =>
        string.Join("|", card.QuerySelectorAll("tbody tr").Select(row => string.Join(" ", row.QuerySelectorAll("td").Select(cell => cell.TextContent)))))];

    [Fact]
    public async Task LibraryListsSearchesOpensAndGoesBack()
    {
        var chart = await Chart("Amount by country", ByCountry);
        await Dashboard("Sales", [chart]);
        await Dashboard("Operations", []);

        var cut = Render<AnalyticsDashboardStudio>();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".analytics-dashboard-library-card").Count));
        // The lowercase "sal" still matches "Sales", so the search ignores case.
        cut.Find("#analytics-dashboard-search").Input("sal");
        Assert.Equal("Sales", cut.Find(".analytics-dashboard-library-card strong").TextContent);
        Assert.Single(cut.FindAll(".analytics-dashboard-library-card"));

        cut.Find(".analytics-dashboard-library-card").Click();
        cut.WaitForAssertion(() => Assert.Equal("Sales", cut.Find("h2").TextContent));
        // Opening shows the one chart's full country table.
        Assert.Equal([AllCountries], Tables(cut));

        Button(cut, "← All dashboards").Click();
        Assert.Equal("Your dashboards", cut.Find("h2").TextContent);
        // Clearing the search box brings both cards back.
        cut.Find("#analytics-dashboard-search").Input("");
        Assert.Equal(2, cut.FindAll(".analytics-dashboard-library-card").Count);
    }

    [Fact]
    public async Task CreatesDuplicatesAndDeletesADashboard()
    {
        var cut = Render<AnalyticsDashboardStudio>();
        cut.WaitForAssertion(() => Button(cut, "+ Create your first dashboard").Click());
        cut.Find("#analytics-dashboard-name").Input("Regional sales");
        cut.Find("#analytics-dashboard-name-ar").Input("المبيعات");
        // The dialog's checkbox becomes the stored ShowNumbers flag checked below.
        cut.Find(".analytics-dashboard-create-dialog input[type=checkbox]").Change(true);
        cut.Find("form").Submit();

        cut.WaitForAssertion(() => Assert.Equal("Regional sales", cut.Find("h2").TextContent));
        Assert.Contains("Editing", cut.Find(".analytics-dashboard-status").TextContent);
        Assert.Equal("المبيعات", cut.Find("#analytics-edit-name-ar").GetAttribute("value"));
        // Exactly one dashboard is stored after creation.
        var created = Assert.Single(await _stub.GetDashboardsAsync());
        Assert.True((await _stub.GetDashboardAsync(created.Id)).ShowNumbers);

        Button(cut, "Cancel").Click();
        // Duplicate opens the create dialog prefilled with " copy" appended to the name.
        cut.WaitForAssertion(() => Button(cut, "Duplicate").Click());
        Assert.Equal("Regional sales copy", cut.Find("#analytics-dashboard-name").GetAttribute("value"));
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Equal("Regional sales copy", cut.Find("h2").TextContent));
        var copy = (await _stub.GetDashboardsAsync()).Single(summary => summary.Id != created.Id);
        // The copy keeps the Arabic name and the ShowNumbers flag of its source.
        Assert.Equal(("المبيعات", true), (copy.NameAr, (await _stub.GetDashboardAsync(copy.Id)).ShowNumbers));

        // Delete acts on the open copy and returns to the library, leaving only the original.
        Button(cut, "Delete").Click();
        cut.WaitForAssertion(() => Assert.Equal("Your dashboards", cut.Find("h2").TextContent));
        Assert.Equal([created.Id], (await _stub.GetDashboardsAsync()).Select(summary => summary.Id));
        Assert.Equal("Regional sales", cut.Find(".analytics-dashboard-library-card strong").TextContent);
    }

    /// <summary>
    /// Collapses the spaces and newlines inside each chip so it compares as a single line, such as
    /// "Country code: sa ×".
    /// </summary>
    private static string[] Chips(Cut cut) =>
        [.. cut.FindAll(".analytics-filter-summary button").Select(chip => string.Join(" ", chip.TextContent.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries)))];

    /// <summary>
    /// Reads a data- attribute from every slot in display order; the default is the item id.
    /// </summary>
    private static string[] Slots(Cut cut, string data = "item-id") =>
        [.. cut.FindAll(".analytics-dashboard-slot").Select(slot => slot.GetAttribute("data-" + data)!)];

    [Fact]
    public async Task EditsLayoutSavesAndCancels()
    {
        await Chart("Amount by country", ByCountry);
        await Chart("Orders by category", ByCategory);
        var board = await Dashboard("Board", []);
        var cut = Open("Board");
        Button(cut, "Edit dashboard").Click();
        foreach (var name in new[] { "Amount by country", "Orders by category" })
        {
            Button(cut, "+ Add chart").Click();
            // The chart picker loads asynchronously; each pick must match exactly one option, and
            // the dialog closes after adding.
            cut.WaitForAssertion(() => cut.FindAll(".analytics-dashboard-chart-option").Single(option => option.TextContent.Contains(name)).Click());
            Button(cut, "Add selected chart").Click();
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".analytics-dashboard-chart-option")));
        }
        Button(cut, "+ Section title").Click();
        Button(cut, "+ Divider").Click();
        // The section title and the divider carry no table, so they read as empty strings.
        Assert.Equal([AllCountries, AllCategories, "", ""], Tables(cut));
        // The section title card shows "Section label" as its content but no h4 heading.
        Assert.Single(cut.FindAll(".analytics-dashboard-card").Where(card => card.TextContent.Contains("Section label")), card => card.QuerySelector("h4") is null);
        var ids = Slots(cut);

        // Moving slot 2 earlier swaps it with slot 1: [0,1,2,3] becomes [0,2,1,3].
        cut.FindAll(".analytics-dashboard-slot")[2].QuerySelector("[aria-label='Move earlier']")!.Click();
        Assert.Equal([ids[0], ids[2], ids[1], ids[3]], Slots(cut));
        // A full permutation is applied exactly as given.
        await cut.InvokeAsync(() => cut.Instance.ReorderItemsAsync([ids[3], ids[2], ids[1], ids[0]]));
        Assert.Equal([ids[3], ids[2], ids[1], ids[0]], Slots(cut));
        // A list that repeats ids[0] and omits ids[3] is not applied; the previous order stays.
        await cut.InvokeAsync(() => cut.Instance.ReorderItemsAsync([ids[0], ids[0], ids[1], ids[2]]));
        Assert.Equal([ids[3], ids[2], ids[1], ids[0]], Slots(cut));
        // ids[1] sits at position 2 of [3,2,1,0], so its width is read at index 2.
        await cut.InvokeAsync(() => cut.Instance.ResizeItemAsync(ids[1], 9));
        Assert.Equal("9", Slots(cut, "width")[2]);

        // Position 3 now holds ids[0], the country chart.
        cut.FindAll(".analytics-dashboard-slot")[3].QuerySelector("[aria-label='Settings']")!.Click();
        cut.Find("#analytics-item-width").Input("10");
        cut.Find("#analytics-item-before").Input("3");
        // Entering 3 for the space before leaves the slot showing 2.
        Assert.Equal(("10", "2"), (Slots(cut, "width")[3], Slots(cut, "margin-before")[3]));
        cut.Find("#analytics-item-title").Input("Sales by country");
        cut.Find("#analytics-item-color").Input("#aa0000");
        cut.Find("#analytics-item-font-size").Input("20");
        cut.Find("#analytics-item-font-weight").Change("bold");
        Assert.Equal("color:#aa0000;font-size:20px;font-weight:bold;font-family:inherit;", cut.FindAll(".analytics-dashboard-card")[3].QuerySelector("h4")!.GetAttribute("style"));
        // Ticking the settings checkbox hides the title, so the card loses its h4.
        cut.Find(".analytics-dashboard-settings input[type=checkbox]").Change(true);
        Assert.Null(cut.FindAll(".analytics-dashboard-card")[3].QuerySelector("h4"));
        // Removes the divider, which sits at position 0 after the reversal.
        cut.FindAll(".analytics-dashboard-slot")[0].QuerySelector("[aria-label='Remove']")!.Click();

        Button(cut, "Save changes").Click();
        cut.WaitForAssertion(() => Assert.Contains("Viewing", cut.Find(".analytics-dashboard-status").TextContent));
        var saved = (await _stub.GetDashboardAsync(board.Id)).Items;
        // The three remaining items are saved in display order, each with a layout order equal to
        // its index.
        Assert.Equal([ids[2], ids[1], ids[0]], saved.Select(item => item.Id.ToString()));
        Assert.Equal((1, 9), (saved[1].Layout.Order, saved[1].Layout.Width));
        // Layout is (order 2, width 10, space before 2, space after 0), as edited in settings.
        Assert.Equal(new AnalyticsDashboardLayout(2, 10, 2, 0), saved[2].Layout);
        Assert.Equal(new AnalyticsDashboardTitleStyle("#aa0000", 20, "bold", "inherit", true), saved[2].TitleStyle);
        Assert.Equal("Sales by country", saved[2].Title);

        Button(cut, "Edit dashboard").Click();
        Button(cut, "+ Divider").Click();
        // Cancel throws away the unsaved divider both on screen and in the store.
        Button(cut, "Cancel").Click();
        cut.WaitForAssertion(() => Assert.Equal([ids[2], ids[1], ids[0]], Slots(cut)));
        Assert.Equal(3, (await _stub.GetDashboardAsync(board.Id)).Items.Count);
    }

    /// <summary>
    /// Finds a filter control by the exact text of its label; the first match wins.
    /// </summary>
    private static IElement Filter(Cut cut, string name) =>
        cut.FindAll(".analytics-filter-input").First(input => input.QuerySelector("label")?.TextContent == name);

    /// <summary>
    /// Waits for the asynchronously loaded option list, then ticks the one option whose trimmed
    /// text equals the value.
    /// </summary>
    private static void Tick(Cut cut, string filter, string value) => cut.WaitForAssertion(() =>
        Filter(cut, filter).QuerySelectorAll(".analytics-value-option").Single(option => option.TextContent.Trim() == value).QuerySelector("input")!.Change(true));

    /// <summary>
    /// Both base charts go on one dashboard with the given stored filters, and the method waits
    /// until both tables show full data so every test starts from a loaded view.
    /// </summary>
    private async Task<Cut> OpenSales(params AnalyticsDashboardFilter[] filters)
    {
        await Dashboard("Sales", [await Chart("Amount by country", ByCountry), await Chart("Orders by category", ByCategory)], filters);
        var cut = Open("Sales");
        cut.WaitForAssertion(() => Assert.Equal([AllCountries, AllCategories], Tables(cut)));
        return cut;
    }

    [Fact]
    public async Task ViewLoadsEveryChartRefreshesAndResets()
    {
        var cut = await OpenSales();
        // One query per chart, in item order.
        Assert.Equal(["Country", "Category"], _spy.Queries.Select(query => query.Selections[0].Name));

        Button(cut, "Refresh data").Click();
        // Refresh reruns both charts: 2 + 2 = 4 queries.
        cut.WaitForAssertion(() => Assert.Equal(4, _spy.Queries.Count));
        Assert.Contains("Data refreshed", cut.Markup);

        // A filter control's first button opens its value list.
        Filter(cut, "Country code").QuerySelector("button")!.Click();
        Tick(cut, "Country code", "gb");
        Button(cut, "Apply filters").Click();
        // The country filter also narrows the category chart, here to Stationery 2.
        cut.WaitForAssertion(() => Assert.Equal(["gb 409.5", "Stationery 2"], Tables(cut)));
        Button(cut, "Reset view").Click();
        cut.WaitForAssertion(() => Assert.Equal([AllCountries, AllCategories], Tables(cut)));
        Assert.Empty(Chips(cut));
    }

    [Fact]
    public async Task ValueListFiltersEveryTargetedChart()
    {
        var cut = await OpenSales();
        Assert.Equal(["Country code", "Category"], cut.FindAll(".analytics-main-filters .analytics-filter-input > label").Select(label => label.TextContent));

        Filter(cut, "Country code").QuerySelector("button")!.Click();
        // Only the first page of three codes shows, because the spy cut the page size.
        cut.WaitForAssertion(() => Assert.Equal(["ae", "eg", "gb"], Filter(cut, "Country code").QuerySelectorAll(".analytics-value-option").Select(option => option.TextContent.Trim())));
        Filter(cut, "Country code").QuerySelector(".analytics-load-more")!.Click();
        cut.WaitForAssertion(() => Assert.Equal(6, Filter(cut, "Country code").QuerySelectorAll(".analytics-value-option").Length));
        Filter(cut, "Country code").QuerySelector(".analytics-values-search input")!.Input("s");
        // Searching "s" leaves the two codes that contain it.
        cut.WaitForAssertion(() => Assert.Equal(["sa", "us"], Filter(cut, "Country code").QuerySelectorAll(".analytics-value-option").Select(option => option.TextContent.Trim())));
        Tick(cut, "Country code", "sa");
        Button(cut, "Apply filters").Click();
        cut.WaitForAssertion(() => Assert.Equal(["sa 33K", "Electronics 7|Furniture 3|Stationery 4"], Tables(cut)));
        Assert.Equal(["Country code: sa ×"], Chips(cut));

        Filter(cut, "Country code").QuerySelector("button")!.Click();
        Tick(cut, "Country code", "eg");
        // Discard drops the pending tick of eg but keeps the applied sa selection.
        Button(cut, "Discard changes").Click();
        Assert.Equal("1 selected", Filter(cut, "Country code").QuerySelector(".analytics-values-trigger span")!.TextContent);
        Assert.Empty(cut.FindAll(".analytics-filter-pending"));

        // The chip's clear button, found by its aria-label, removes the filter and restores the
        // full data.
        Button(cut, "Clear Country code filter").Click();
        cut.WaitForAssertion(() => Assert.Equal([AllCountries, AllCategories], Tables(cut)));

        Filter(cut, "Category").QuerySelector("button")!.Click();
        Tick(cut, "Category", "Furniture");
        Button(cut, "Apply filters").Click();
        // Category exists only in the category chart, so the country table stays full.
        cut.WaitForAssertion(() => Assert.Equal("Furniture 10", Tables(cut)[1]));
        Assert.Equal(AllCountries, Tables(cut)[0]);
        Button(cut, "Clear all").Click();
        cut.WaitForAssertion(() => Assert.Equal([AllCountries, AllCategories], Tables(cut)));
    }

    /// <summary>
    /// An auto-matching In filter on a main.orders column, with no values and automatic control and
    /// placement.
    /// </summary>
    private static AnalyticsDashboardFilter Stored(string name, string column, AnalyticsFieldType type) => new(Guid.NewGuid(), name, null,
        AnalyticsDashboardFilterMode.AutoMatch, column, type, AnalyticsFilterOperator.In, [], new("main", "orders"), AnalyticsFilterControlKind.Automatic, AnalyticsFilterPlacement.Automatic);

    /// <summary>
    /// With automatic placement, the date and number filters land under More filters, whose button
    /// shows the count 2.
    /// </summary>
    private async Task<Cut> OpenWithRanges()
    {
        var cut = await OpenSales(Stored("Order date", "order_date", AnalyticsFieldType.DateTime), Stored("Quantity", "quantity", AnalyticsFieldType.Number));
        Button(cut, "More filters 2").Click();
        return cut;
    }

    [Fact]
    public async Task DateAndNumberRangesFromMoreFilters()
    {
        var cut = await OpenWithRanges();
        cut.Find(".analytics-more-filters input[type=search]").Input("quant");
        Assert.Equal(["Quantity"], cut.FindAll(".analytics-more-filters .analytics-filter-input > label").Select(label => label.TextContent));
        cut.Find(".analytics-more-filters input[type=search]").Input("");

        Filter(cut, "Order date").QuerySelector("select")!.Change("thisyear");
        Button(cut, "Apply filters").Click();
        cut.WaitForAssertion(() => Assert.Equal(["Order date: This year ×"], Chips(cut)));
        // The "This year" result depends on the current date, so only a change from the full data
        // is checked.
        Assert.NotEqual(AllCountries, Tables(cut)[0]);

        Filter(cut, "Order date").QuerySelector("select")!.Change("custom");
        Filter(cut, "Order date").QuerySelectorAll("input[type=date]")[0].Change("2025-01-01");
        Filter(cut, "Order date").QuerySelectorAll("input[type=date]")[1].Change("2025-03-31");
        Filter(cut, "Quantity").QuerySelectorAll("input")[0].Input("2");
        Filter(cut, "Quantity").QuerySelectorAll("input")[1].Input("4");
        Button(cut, "Apply filters").Click();
        // A custom date window plus quantity 2–4 narrows both charts together.
        cut.WaitForAssertion(() => Assert.Equal(["my 25.5|sa 671", "Electronics 1|Stationery 2"], Tables(cut)));
        Assert.Equal(["Order date: 2025-01-01 – 2025-03-31 ×", "Quantity: 2 – 4 ×"], Chips(cut));
    }

    [Fact]
    public async Task RangeMistakeShowsMessageAndAppliesNothing()
    {
        var cut = await OpenWithRanges();
        Filter(cut, "Order date").QuerySelector("select")!.Change("custom");
        Filter(cut, "Order date").QuerySelectorAll("input[type=date]")[0].Change("2025-06-01");
        Filter(cut, "Order date").QuerySelectorAll("input[type=date]")[1].Change("2025-01-01");
        Filter(cut, "Quantity").QuerySelectorAll("input")[0].Input("9");
        Filter(cut, "Quantity").QuerySelectorAll("input")[1].Input("3");

        Assert.Equal(["The start date must be on or before the end date.", "The minimum must not exceed the maximum."],
            cut.FindAll(".analytics-filter-input .analytics-value-error").Select(message => message.TextContent));
        Assert.True(Button(cut, "Apply filters").HasAttribute("disabled"));
        Assert.Equal([AllCountries, AllCategories], Tables(cut));
        // Still only the two queries from opening, so nothing was rerun.
        Assert.Equal(2, _spy.Queries.Count);
    }

    [Fact]
    public async Task EscapeInAListInMoreFiltersClosesOnlyThatList()
    {
        var cut = await OpenSales(Stored("Status", "status", AnalyticsFieldType.Text) with { Placement = AnalyticsFilterPlacement.More });
        Button(cut, "More filters 1").Click();
        Filter(cut, "Status").QuerySelector("button")!.Click();
        Tick(cut, "Status", "S");
        Filter(cut, "Status").QuerySelector(".analytics-value-option input")!.KeyDown(Key.Escape);

        Assert.Empty(cut.FindAll(".analytics-value-option"));
        Assert.Equal(["Status"], Labels(cut, ".analytics-more-filters"));
        Button(cut, "Apply filters").Click();
        cut.WaitForAssertion(() => Assert.Equal(["Status: S ×"], Chips(cut)));
    }

    [Fact]
    public async Task ControlKindsForATextFieldAreNamedOnce()
    {
        var cut = await OpenSales();
        Button(cut, "Edit dashboard").Click();
        Button(cut, "+ Add shared filter").Click();
        // Picks the field whose option value ends in "|status" without spelling out the rest of
        // the value.
        cut.Find("#analytics-dashboard-filter-field").Change(cut.Find("#analytics-dashboard-filter-field option[value$='|status']").GetAttribute("value"));
        var names = cut.FindAll("#analytics-dashboard-filter-control-kind option").Select(option => option.TextContent).ToArray();
        Assert.Equal(names.Distinct(), names);
        Assert.Contains("Single choice", names);
    }

    /// <summary>
    /// Finds the authoring block of one filter by its label and clicks a button in it by text or
    /// aria-label.
    /// </summary>
    private static void Act(Cut cut, string filter, string action) => cut.FindAll(".analytics-dashboard-filter-control")
        .Single(control => control.QuerySelector(".analytics-filter-input > label")?.TextContent == filter).QuerySelectorAll("button")
        .First(button => button.TextContent.Trim() == action || button.GetAttribute("aria-label") == action).Click();

    /// <summary>
    /// Labels of the filter controls inside one panel, in display order.
    /// </summary>
    private static string[] Labels(Cut cut, string panel) =>
        [.. cut.FindAll(panel + " .analytics-filter-input > label").Select(label => label.TextContent)];

    [Fact]
    public async Task AuthorAddsEditsPlacesOrdersAndResetsFilters()
    {
        var cut = await OpenSales();
        var items = Slots(cut);
        Button(cut, "Edit dashboard").Click();
        Button(cut, "+ Add shared filter").Click();
        cut.Find("#analytics-dashboard-filter-field").Change("main|orders|2|order_date");
        // Choosing a field proposes a name of the form "table · column", which is then
        // overwritten.
        Assert.Equal("Orders · Order date", cut.Find("#analytics-dashboard-filter-name").GetAttribute("value"));
        cut.Find("#analytics-dashboard-filter-name").Input("Order date");
        var kind = cut.Find("#analytics-dashboard-filter-control-kind");
        // A date field offers exactly these four control kinds, with Automatic preselected.
        Assert.Equal(["Automatic", "SearchableList", "DateRange", "SpecificCondition"], kind.QuerySelectorAll("option").Select(option => option.GetAttribute("value")));
        Assert.Equal("Automatic", kind.GetAttribute("value"));
        cut.Find("#analytics-dashboard-filter-placement").Change("More");
        Button(cut, "Save filter").Click();

        Button(cut, "+ Add shared filter").Click();
        Button(cut, "Choose connectionsChoose a field for each chart").Click();
        // Maps only the first chart to o.quantity; the empty value leaves the category chart
        // unconnected.
        cut.Find($"#analytics-filter-map-{items[0]}").Change("o|quantity");
        cut.Find($"#analytics-filter-map-{items[1]}").Change("");
        cut.Find("#analytics-dashboard-filter-name").Input("Units");
        cut.Find("#analytics-dashboard-filter-control-kind").Change("NumberRange");
        Button(cut, "Save filter").Click();
        // Both new filters go to More, so the main panel keeps only the automatic ones.
        cut.WaitForAssertion(() => Assert.Equal(["Country code", "Category"], Labels(cut, ".analytics-main-filters")));

        Button(cut, "More filters 2").Click();
        Assert.Equal(["Order date", "Units"], Labels(cut, ".analytics-more-filters"));
        Act(cut, "Units", "Configure");
        cut.Find("#analytics-dashboard-filter-name").Input("Units sold");
        Button(cut, "Save filter").Click();
        cut.WaitForAssertion(() => Assert.Equal(["Order date", "Units sold"], Labels(cut, ".analytics-more-filters")));
        Act(cut, "Order date", "Pin to main");
        Act(cut, "Units sold", "Pin to main");
        // Pinned filters go ahead of the automatic ones on the main panel.
        Assert.Equal(["Order date", "Units sold", "Country code", "Category"], Labels(cut, ".analytics-main-filters"));
        Act(cut, "Units sold", "Move Units sold filter earlier");
        Act(cut, "Country code", "Move to More");
        // Moving Country code to More takes it off the main panel.
        Assert.Equal(["Units sold", "Order date", "Category"], Labels(cut, ".analytics-main-filters"));
        Act(cut, "Country code", "Reset configuration");
        // Resetting its configuration brings Country code back to the main panel, after the pinned
        // filters.
        cut.WaitForAssertion(() => Assert.Equal(["Units sold", "Order date", "Country code", "Category"], Labels(cut, ".analytics-main-filters")));

        Button(cut, "Save changes").Click();
        cut.WaitForAssertion(() => Assert.Contains("Viewing", cut.Find(".analytics-dashboard-status").TextContent));
        var filters = (await _stub.GetDashboardAsync((await _stub.GetDashboardsAsync()).Single().Id)).Filters;
        // Only the two authored filters are stored, in their main-panel order.
        Assert.Equal(["Units sold", "Order date"], filters.Select(filter => filter.Name));
        Assert.Equal(new("o", "quantity"), Assert.Single(filters[0].Targets, target => target.DashboardItemId.ToString() == items[0]).Field);
        Assert.Equal((AnalyticsFilterControlKind.NumberRange, AnalyticsFilterPlacement.Main), (filters[0].ControlKind, filters[0].Placement));
        // Order date remains auto-matched on its column and is stored pinned to main.
        Assert.Equal(("order_date", AnalyticsFilterPlacement.Main), (filters[1].MatchColumn, filters[1].Placement));
        Filter(cut, "Units sold").QuerySelectorAll("input")[0].Input("9");
        Button(cut, "Apply filters").Click();
        // A minimum of 9 units narrows only the country chart, because the category chart has no
        // mapped field.
        cut.WaitForAssertion(() => Assert.Equal(["my 6.7K|sa 7.7K", AllCategories], Tables(cut)));
    }

    /// <summary>
    /// Raises the PointSelected callback of the nth chart component directly, as if its point had
    /// been clicked.
    /// </summary>
    private static Task Click(Cut cut, int chart, string label, string value) =>
        cut.InvokeAsync(() => cut.FindComponents<AnalyticsChart>()[chart].Instance.PointSelected.InvokeAsync(new(label, value)));

    [Fact]
    public async Task DrillsFromDashboardCharts()
    {
        var category = await Chart("Orders by category", ByCategory);
        // Hierarchy levels go from country to region, and a replacement opens the category chart
        // filtered on country code.
        AnalyticsChartPresentation Drill(AnalyticsDrilldownMode mode) => new() { Drilldown = new()
        {
            Mode = mode, Levels = [new() { Field = new("o", "country_code"), Name = "Country" }, new() { Field = new("o", "region_code"), Name = "Region" }],
            ReplacementChartId = category.Id, ReplacementFilterField = new("o", "country_code")
        } };
        await Dashboard("Drill", [await Chart("Cross", ByCountry, Drill(AnalyticsDrilldownMode.Filter)), category,
            await Chart("Levels", ByCountry, Drill(AnalyticsDrilldownMode.Hierarchy)), await Chart("Swap", ByCountry, Drill(AnalyticsDrilldownMode.ReplaceChart))]);
        var cut = Open("Drill");
        string[] all = [AllCountries, AllCategories, AllCountries, AllCountries];
        cut.WaitForAssertion(() => Assert.Equal(all, Tables(cut)));

        // Filter mode turns the click into a dashboard filter, narrowing all four charts to sa.
        await Click(cut, 0, "Saudi Arabia", "sa");
        Assert.Equal(["sa 33K", "Electronics 7|Furniture 3|Stationery 4", "sa 33K", "sa 33K"], Tables(cut));
        // The chip shows the point's label, not its value, and marks where it came from.
        Assert.Equal(["Country code: Saudi Arabia From chart ×"], Chips(cut));
        Button(cut, "Clear chart selection for Country code: Saudi Arabia").Click();
        cut.WaitForAssertion(() => Assert.Equal(all, Tables(cut)));

        await Click(cut, 2, "Saudi Arabia", "sa");
        // Hierarchy mode drills only that chart, to the regions of sa.
        Assert.Equal("sa-md 7.7K|sa-mk 12.6K|sa-ri 5.6K|sa-sh 7.1K", Tables(cut)[2]);
        Assert.Equal("Saudi Arabia", cut.Find(".analytics-dashboard-drill-path span").TextContent);
        await Click(cut, 3, "Malaysia", "my");
        // ReplaceChart swaps the fourth card for the category chart filtered by my, and the card
        // takes that chart's title.
        Assert.Equal(("Orders by category", "Electronics 5|Furniture 3|Stationery 6"), (cut.FindAll(".analytics-dashboard-card h4")[3].TextContent, Tables(cut)[3]));
        // The hierarchy chart's path button returns it to its top level.
        cut.FindAll(".analytics-dashboard-drill-path button")[0].Click();
        cut.WaitForAssertion(() => Assert.Equal(AllCountries, Tables(cut)[2]));
        // The one path left belongs to the replaced chart; clicking it restores the original, and
        // no drill path remains.
        cut.Find(".analytics-dashboard-drill-path button").Click();
        cut.WaitForAssertion(() => Assert.Equal(all, Tables(cut)));
        Assert.Empty(cut.FindAll(".analytics-dashboard-drill-path"));
    }
}
