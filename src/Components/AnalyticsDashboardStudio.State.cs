/*
 * Holds the state and helpers of an analytics dashboard editor component. It keeps lists of
 * dashboards, charts and layout items, plus dictionaries of frames, errors, filter selections and
 * drill state keyed by Guid. Two methods can be called from JavaScript so the browser can resize
 * and reorder items. Each one changes _items in place and then schedules a re-render through
 * InvokeAsync. Filter coverage asks the filter engine to resolve targets from the current chart
 * queries and the catalog, and layout helpers turn an item's width and margins on a 12-column grid
 * into inline CSS.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;
using Cyrodor.Analytics.Core.Drilldown;
using System.Globalization;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsDashboardStudio : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IAnalyticsClient AnalyticsClient { get; set; } = null!;

    /// <summary>
    /// The first entry, "inherit", lets a title keep the surrounding page font instead of naming
    /// one.
    /// </summary>
    private static readonly string[] Fonts =
    [
        "inherit", "Cairo", "Tajawal", "Almarai", "Roboto", "Open Sans", "Poppins", "Arial", "Times New Roman"
    ];

    private readonly List<AnalyticsDashboardFilter> _automaticFilters = [];
    private bool _filtersExpanded = true;
    private string _filterSearch = string.Empty;
    /// <summary>
    /// Builds the caption shown under a filter. Targets are reduced to distinct DashboardItemId
    /// values, so several targets on one item count once; for example, three targets spread over
    /// two items give "Updates 2 charts". When there is no catalog, no resolution is attempted.
    /// </summary>
    private string FilterCoverage(AnalyticsDashboardFilter filter)
    {
        if (_catalog is null)
            return Text("Connections unavailable", "الارتباطات غير متاحة");
        int count = AnalyticsDashboardFilterEngine
            .ResolveTargets(filter, CurrentChartQueries(), _catalog)
            .Select(target => target.DashboardItemId)
            .Distinct()
            .Count();
        // The "no connected charts" warning applies only to AutoMatch mode. Other modes with no
        // targets report "Updates 0 charts".
        if (count == 0 && filter.Mode == AnalyticsDashboardFilterMode.AutoMatch)
            return Text("No connected charts. Update this filter's connections.", "لا توجد رسوم مرتبطة. حدّث ارتباطات عامل التصفية.");
        return Text($"Updates {count} chart{(count == 1 ? string.Empty : "s")}", $"يحدّث {count} من الرسوم");
    }

    /// <summary>
    /// Mutable form model for creating or editing a dashboard filter. AdvancedFields maps a
    /// dashboard item id to a field key of the form "alias|column".
    /// </summary>
    private sealed class DashboardFilterEditor
    {
        public Guid Id { get; init; }
        public bool IsNew { get; init; }
        public string Name { get; set; } = string.Empty;
        public string NameAr { get; set; } = string.Empty;
        public AnalyticsDashboardFilterMode Mode { get; set; }
        public string EasyFieldKey { get; set; } = string.Empty;
        public AnalyticsFieldType FieldType { get; set; }
        public Dictionary<Guid, string> AdvancedFields { get; } = [];
        public AnalyticsFilterOperator Operator { get; set; }
        public AnalyticsFilterControlKind ControlKind { get; set; }
        public AnalyticsFilterPlacement Placement { get; set; } = AnalyticsFilterPlacement.Automatic;

        /// <summary>
        /// Returns an empty string for an item with no mapping, so a bound input never receives
        /// null.
        /// </summary>
        public string AdvancedFieldKey(Guid itemId)
            => AdvancedFields.GetValueOrDefault(itemId) ?? string.Empty;

        /// <summary>
        /// With no option given, the new filter starts with an empty name, an empty field key and
        /// the Text field type. Its Id is always fresh and IsNew is true.
        /// </summary>
        public static DashboardFilterEditor Create(EasyFilterOption? first)
            => new()
            {
                Id = Guid.NewGuid(),
                IsNew = true,
                Name = first?.DisplayName ?? string.Empty,
                EasyFieldKey = first?.Key ?? string.Empty,
                FieldType = first?.FieldType ?? AnalyticsFieldType.Text
            };

        /// <summary>
        /// Copies a saved filter into the form. A null NameAr becomes an empty string, and the
        /// control kind is worked out by the selection helper rather than copied.
        /// </summary>
        public static DashboardFilterEditor FromContract(AnalyticsDashboardFilter filter)
        {
            var editor = new DashboardFilterEditor
            {
                Id = filter.Id,
                IsNew = false,
                Name = filter.Name,
                NameAr = filter.NameAr ?? string.Empty,
                Mode = filter.Mode,
                FieldType = filter.FieldType,
                Operator = filter.Operator,
                ControlKind = AnalyticsDashboardFilterSelectionHelper.GetControlKind(filter),
                Placement = filter.Placement
            };
            // Each target becomes an "alias|column" key for its item. If two targets share an
            // item, the later one overwrites the earlier one.
            foreach (var target in filter.Targets)
                editor.AdvancedFields[target.DashboardItemId] = $"{target.Field.TableAlias}|{target.Field.Column}";
            return editor;
        }
    }

    private sealed record EasyFilterOption(
        string Key,
        string DisplayName,
        string Column,
        AnalyticsTableRef Table,
        AnalyticsFieldType FieldType,
        int ChartCount,
        string SourceName,
        string FieldName);

    private readonly List<AnalyticsDashboardSummary> _summaries = [];
    private readonly List<AnalyticsChartSummary> _chartSummaries = [];
    private readonly List<DashboardItemEditor> _items = [];
    private readonly List<AnalyticsDashboardFilter> _dashboardFilters = [];
    private readonly Dictionary<Guid, AnalyticsDataFrame> _frames = [];
    private readonly Dictionary<Guid, string> _itemErrors = [];
    private readonly Dictionary<Guid, AnalyticsDashboardFilterSelection> _filterSelections = [];
    private readonly Dictionary<Guid, AnalyticsDashboardFilterSelection> _appliedFilterSelections = [];
    private readonly Dictionary<Guid, DrillRuntimeState> _drillStates = [];
    private readonly Dictionary<Guid, AnalyticsChartDefinition> _replacementChartCache = [];
    /// <summary>
    /// HierarchyPath has only a getter, so it is created empty and changed in place. The
    /// replacement properties are init-only, so changing them needs a new instance.
    /// </summary>
    private sealed class DrillRuntimeState
    {
        public List<AnalyticsDrillPathEntry> HierarchyPath { get; } = [];
        public AnalyticsChartDefinition? ReplacementChart { get; init; }
        public AnalyticsFieldRef? ReplacementFilterField { get; init; }
        public string? ReplacementValue { get; init; }
    }
    /// <summary>
    /// Unique for each component instance. The N format gives 32 hex digits without hyphens, so
    /// several studios on one page get distinct DOM ids. The same id is passed to the JS module's
    /// dispose call.
    /// </summary>
    private readonly string _rootId = $"analytics-dashboard-studio-{Guid.NewGuid():N}";

    private bool _loading = true;
    private bool _showLibrary = true;
    private string _dashboardSearch = string.Empty;
    private string _chartSearch = string.Empty;
    private string _newDashboardName = string.Empty;
    private string _newDashboardNameAr = string.Empty;
    private string _editName = string.Empty;
    private string _editNameAr = string.Empty;
    private sealed record RenderedDashboardChart(
        string Title,
        AnalyticsChartKind? Kind,
        AnalyticsQuery Query,
        AnalyticsChartPresentation? Presentation);

    private sealed partial class DashboardItemEditor
    {
        public Guid Id { get; init; }
        public AnalyticsDashboardItemKind ItemKind { get; init; }
        public Guid? ChartId { get; init; }
        public AnalyticsChartKind? ChartKind { get; init; }
        public AnalyticsQuery? Query { get; init; }
        public int MarginBefore { get; set; }
        public int MarginAfter { get; set; }
    }

    /// <summary>
    /// Width is clamped to 2..12 columns, then the margins shrink so that width plus margins stays
    /// within 12. Example: width 8 with MarginBefore 6 and MarginAfter 3 gives MarginBefore 4 and
    /// MarginAfter 0; width 20 becomes 12 and both margins become 0. An unparseable or unknown id
    /// changes nothing but still triggers a render. InvokeAsync is needed because the call arrives
    /// through JS interop, outside the renderer's synchronization context.
    /// </summary>
    [JSInvokable]
    public Task ResizeItemAsync(string itemId, int width)
    {
        if (Guid.TryParse(itemId, out var id))
        {
            var item = _items.FirstOrDefault(candidate => candidate.Id == id);
            if (item is not null)
            {
                _selectedItem = item;
                item.Width = Math.Clamp(width, 2, 12);
                item.MarginBefore = Math.Min(item.MarginBefore, 12 - item.Width);
                item.MarginAfter = Math.Min(item.MarginAfter, 12 - item.Width - item.MarginBefore);
            }
        }
        return InvokeAsync(StateHasChanged);
    }
/// <summary>
/// Building the lookup assumes item ids are unique, because ToDictionary throws on a duplicate key.
/// </summary>
[JSInvokable]
    public Task ReorderItemsAsync(string[] itemIds)
    {
        var byId = _items.ToDictionary(item => item.Id);
        var ordered = itemIds
            .Select(value => Guid.TryParse(value, out var id) && byId.TryGetValue(id, out var item)
                ? item
                : null)
            .Where(item => item is not null)
            .Cast<DashboardItemEditor>()
            .Distinct()
            .ToList();
        // The new order is applied only when every current item was matched. Unparseable,
        // unknown or repeated ids are dropped, so a partial list leaves the existing order
        // untouched instead of losing items.
        if (ordered.Count == _items.Count)
        {
            _items.Clear();
            _items.AddRange(ordered);
        }

        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// First asks the JS module to release what it holds for this root id, then disposes the module
    /// reference. A JSDisconnectedException, raised when the circuit is already gone, is swallowed.
    /// The .NET object reference is disposed after that block.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_dashboardModule is not null)
        {
            try
            {
                await _dashboardModule.InvokeVoidAsync("dispose", _rootId);
                await _dashboardModule.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
        }
        _dotNetReference?.Dispose();
    }

    /// <summary>
    /// An item and a key must both match, because the same key can appear on different items.
    /// Returns null when no field matches.
    /// </summary>
    private AnalyticsDashboardFieldOption? ResolveField(Guid itemId, string key)
        => AllDashboardFields().FirstOrDefault(field =>
            field.DashboardItemId == itemId && field.Key == key);

    /// <summary>
    /// Maps field types to HTML input types. Dates use datetime-local, which carries no time zone,
    /// and any other type falls back to text.
    /// </summary>
    private static string FilterInputType(AnalyticsFieldType fieldType)
        => fieldType switch
        {
            AnalyticsFieldType.Number => "number",
            AnalyticsFieldType.DateTime => "datetime-local",
            _ => "text"
        };

    private static string SlotId(Guid itemId) => $"analytics-dashboard-slot-{itemId:N}";

    /// <summary>
    /// The slot spans the item's width plus both margins, clamped to 2..12. For example, width 4
    /// with margins 1 and 2 spans 7 columns. The CSS variable carries the same count.
    /// </summary>
    private static string SlotStyle(DashboardItemEditor item)
    {
        var span = Math.Clamp(item.Width + item.MarginBefore + item.MarginAfter, 2, 12);
        return $"grid-column: span {span}; --analytics-slot-columns:{span};";
    }

    /// <summary>
    /// The card starts after MarginBefore columns: MarginBefore 1 with width 4 gives "grid-column:
    /// 2 / span 4".
    /// </summary>
    private static string CardStyle(DashboardItemEditor item)
    {
        return $"grid-column: {item.MarginBefore + 1} / span {item.Width};";
    }

    /// <summary>
    /// The font size is written in pixels. The other values are inserted as they are stored on the
    /// item.
    /// </summary>
    private static string TitleStyle(DashboardItemEditor item)
        => $"color:{item.TitleColor};font-size:{item.TitleFontSize}px;font-weight:{item.TitleFontWeight};font-family:{item.TitleFontFamily};";

    /// <summary>
    /// Falls back to the default name when the UI language is not Arabic or the Arabic name is
    /// blank.
    /// </summary>
    private static string LocalizedName(string name, string nameAr)
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" && !string.IsNullOrWhiteSpace(nameAr)
            ? nameAr
            : name;

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed.
    /// </summary>
    private static string? CleanOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Only the two-letter language code is checked, so any Arabic culture, such as ar-SA or ar-EG,
    /// selects the Arabic text.
    /// </summary>
    private static string Text(string english, string arabic)
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? arabic : english;

    /// <summary>
    /// Chart kinds without a label fall back to the enum name.
    /// </summary>
    private static string ChartName(AnalyticsChartKind kind)
        => kind switch
        {
            AnalyticsChartKind.Table => Text("Table", "جدول"),
            AnalyticsChartKind.KeyNumber => Text("Key number", "رقم رئيسي"),
            AnalyticsChartKind.Column => Text("Columns", "أعمدة"),
            AnalyticsChartKind.Bar => Text("Bars", "أشرطة"),
            AnalyticsChartKind.Line => Text("Line", "خطي"),
            AnalyticsChartKind.Area => Text("Area", "مساحة"),
            AnalyticsChartKind.Pie => Text("Pie", "دائري"),
            AnalyticsChartKind.Donut => Text("Donut", "حلقي"),
            _ => kind.ToString()
        };

    /// <summary>
    /// Operators without a label fall back to the enum name. The inclusive comparisons are shown as
    /// "At least" and "At most".
    /// </summary>
    private static string FilterName(AnalyticsFilterOperator filterOperator)
        => filterOperator switch
        {
            AnalyticsFilterOperator.Equals => Text("Equals", "يساوي"),
            AnalyticsFilterOperator.NotEquals => Text("Does not equal", "لا يساوي"),
            AnalyticsFilterOperator.Contains => Text("Contains", "يحتوي على"),
            AnalyticsFilterOperator.StartsWith => Text("Starts with", "يبدأ بـ"),
            AnalyticsFilterOperator.GreaterThan => Text("Greater than", "أكبر من"),
            AnalyticsFilterOperator.GreaterThanOrEqualTo => Text("At least", "على الأقل"),
            AnalyticsFilterOperator.LessThan => Text("Less than", "أقل من"),
            AnalyticsFilterOperator.LessThanOrEqualTo => Text("At most", "على الأكثر"),
            AnalyticsFilterOperator.IsEmpty => Text("Is empty", "فارغ"),
            AnalyticsFilterOperator.IsNotEmpty => Text("Is not empty", "غير فارغ"),
            _ => filterOperator.ToString()
        };
}
