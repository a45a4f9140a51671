/*
 * Renders graphical analytics charts through a JavaScript module. OnParametersSet validates the
 * data frame and stores any error, and BuildRenderTree then draws an error, an empty-state message
 * or an empty container div. After each render, OnAfterRenderAsync builds a serializable model and
 * passes it to the module's render function. The serialized model also serves as a signature, so
 * the JS call is skipped when nothing changed. The module is imported lazily, and JavaScript
 * objects are destroyed through it when the data becomes invalid or empty, and on disposal.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components.Charts;

/// <summary>
/// Dedicated Highcharts renderer for all first-class graphical Sandbox chart types. It owns JavaScript construction and disposal.
/// </summary>
public class HighchartsChartRenderer : AnalyticsChartComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter, EditorRequired] public AnalyticsChartKind Kind { get; set; }
    /// <summary>
    /// The id is unique per instance so several charts on one page each target their own container;
    /// the "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string _containerId = $"analytics-chart-{Guid.NewGuid():N}";
    /// <summary>
    /// The assembly version is appended as a query string, so a new build of the assembly yields a
    /// different module URL.
    /// </summary>
    private static readonly string ModulePath = $"./_content/Cyrodor.Analytics.Blazor/cyrodor-analytics-highcharts.js?v={typeof(HighchartsChartRenderer).Assembly.GetName().Version}";
    private IJSObjectReference? _module;
    private DotNetObjectReference<HighchartsChartRenderer>? _dotNetReference;
    /// <summary>
    /// A null _lastRenderSignature means no chart is currently drawn, and DestroyChartAsync relies
    /// on that; _configurationError is written by OnParametersSet and read by both render paths.
    /// </summary>
    private string? _lastRenderSignature, _configurationError;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-render");
        builder.AddAttribute(2, "aria-label", Title);
        // These three branches are exclusive, and only the last emits the container div, matching
        // the guard at the top of OnAfterRenderAsync.
        if (_configurationError is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "analytics-render-empty");
            builder.AddAttribute(5, "role", "alert");
            builder.AddContent(6, _configurationError);
            builder.CloseElement();
        }
        else if (Frame.Rows.Count == 0)
        {
            builder.AddMarkupContent(7, "<div class=\"analytics-render-empty\">No matching data</div>");
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "id", _containerId);
            builder.AddAttribute(10, "class", "analytics-highchart");
            builder.AddAttribute(11, "role", "group");
            builder.AddAttribute(12, "aria-label", Title);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The error is reset on every parameter change so that a previously invalid configuration
        // can recover.
        _configurationError = null;
        // Table and KpiGrid are rejected with an exception rather than shown as a configuration
        // error.
        if (Kind is AnalyticsChartKind.Table or AnalyticsChartKind.KpiGrid) throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "The Highcharts renderer only accepts graphical chart types.");
        if (Kind == AnalyticsChartKind.Relationship || AnalyticsChartDataValidation.IsLegacyNetwork(Kind, Frame, Presentation, QueryValueStartIndex))
        {
            // Relationship data needs exactly three columns and three cells per row: non-blank
            // source and target text, and a finite, non-negative JSON number. For example,
            // ["A","B",2.5] passes, while ["A","",1] or ["A","B","3"] fails.
            if (Frame.Columns.Count != 3 || Frame.Rows.Any(row => row.Count != 3 || string.IsNullOrWhiteSpace(FilterValue(row[0])) || string.IsNullOrWhiteSpace(FilterValue(row[1])) || row[2] is not { ValueKind: JsonValueKind.Number } weight || !weight.TryGetDouble(out var numericWeight) || !double.IsFinite(numericWeight) || numericWeight < 0)) _configurationError = "Choose a source field, a target field, and one non-negative numeric measure for this relationship chart.";
        }
        // ??= keeps the relationship message when it is set; otherwise the general validation
        // decides.
        _configurationError ??= AnalyticsChartDataValidation.Error(Kind, Frame, Presentation, QueryValueStartIndex);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // When no container div was rendered, any existing chart is torn down instead of drawn.
        if (_configurationError is not null || Frame.Rows.Count == 0) { await DestroyChartAsync(); return; }
        var model = BuildChartModel();
        // Serializing the whole model, presentation included, means any change in data or options
        // forces a redraw, while identical re-renders skip the JS call.
        var signature = JsonSerializer.Serialize(model);
        if (signature == _lastRenderSignature) return;
        _module ??= await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
        // The .NET reference is created only once a selection handler exists; without one, null is
        // passed and the script receives no callback target.
        if (EffectivePointSelected.HasDelegate)
            _dotNetReference ??= DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync("render", _containerId, model, _dotNetReference);
        // The signature is stored only after render returns, so if the call throws, the next
        // render retries.
        _lastRenderSignature = signature;
    }

    private HighchartsModel BuildChartModel()
    {
        var valueStart = AnalyticsChartDataValidation.ValueStartIndex(Kind, Frame, Presentation, QueryValueStartIndex);
        // Column 0 is treated as the category column only when values start after it; with
        // valueStart 0 there is no category column.
        var categoryIndex = valueStart > 0 ? 0 : -1;
        var graph = Kind == AnalyticsChartKind.Relationship || AnalyticsChartDataValidation.IsLegacyNetwork(Kind, Frame, Presentation, QueryValueStartIndex);
        // Two leading label columns in non-graph data make column 1 a split dimension alongside
        // column 0.
        var manyToManySequence = !graph && valueStart == 2;
        // Without a category column, Gauge and Pie label every row with the Title, and other kinds
        // use 1-based row numbers, so three rows give "1","2","3".
        var categories = Frame.Rows.Select((row, index) => categoryIndex >= 0 ? DisplayValue(row.ElementAtOrDefault(categoryIndex), categoryIndex) : Kind is AnalyticsChartKind.Gauge or AnalyticsChartKind.Pie ? Title : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        var sequenceValues = Frame.Rows.Select((row, index) => categoryIndex >= 0 ? FilterValue(row.ElementAtOrDefault(categoryIndex)) : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // With 5 columns and valueStart 2 this yields 2,3,4; Math.Max yields an empty range when
        // valueStart exceeds the column count.
        var valueIndexes = Enumerable.Range(valueStart, Math.Max(0, Frame.Columns.Count - valueStart)).ToList();
        var series = valueIndexes.Select((columnIndex, seriesIndex) =>
        {
            // A presentation entry applies when its SelectionIndex equals the frame column index;
            // the YAxis is then clamped to 0 or 1.
            var presentationSeries = Presentation.Series.FirstOrDefault(item => item.SelectionIndex == columnIndex);
            return new HighchartsSeries(presentationSeries?.Name ?? Frame.Columns.ElementAtOrDefault(columnIndex)?.Name ?? $"Series {seriesIndex + 1}", presentationSeries?.Type.ToString().ToLowerInvariant() ?? "automatic", Math.Clamp(presentationSeries?.YAxis ?? 0, 0, 1), presentationSeries?.Color, presentationSeries?.Visible ?? true, presentationSeries?.ShowDataLabels ?? false, Frame.Rows.Select(row => ChartNumberValue(row.ElementAtOrDefault(columnIndex))).ToList());
        }).ToList();
        if (series.Count == 0)
        {
            // A single scalar result is a valid KPI-style chart, but the renderer still needs
            // one numeric series to instantiate the selected Highchart type.
            series.Add(new HighchartsSeries(Frame.Columns.FirstOrDefault()?.Name ?? "Value", "automatic", 0, null, true, false, Frame.Rows.Select(row => ChartNumberValue(row.FirstOrDefault())).ToList()));
        }
        // Split name, display labels and raw values come from column 1; SequenceValues is filled
        // only for the Sequence kind. The relationship rows index row[0..2] directly, relying on
        // the three-cell check in OnParametersSet.
        return new HighchartsModel(Kind.ToString().ToLowerInvariant(), Title, Frame.Columns.FirstOrDefault()?.Name ?? "Category", categories, sequenceValues, manyToManySequence ? Frame.Columns[1].Name : null, manyToManySequence ? Frame.Rows.Select(row => DisplayValue(row.ElementAtOrDefault(1), 1)).ToList() : null, manyToManySequence ? Frame.Rows.Select(row => FilterValue(row.ElementAtOrDefault(1))).ToList() : null, manyToManySequence && Kind == AnalyticsChartKind.Sequence ? Frame.Rows.Select(row => FilterValue(row.ElementAtOrDefault(1))).ToList() : null, AnalyticsChartDataValidation.IsOverallMetric(Kind, Frame, Presentation, QueryValueStartIndex), graph ? Frame.Rows.Select((row, rowIndex) => new HighchartsRelationship(FilterValue(row[0]), FilterValue(row[1]), NumberValue(row[2]), rowIndex, DisplayValue(row[0], 0), DisplayValue(row[1], 1))).ToList() : null, series, BuildPresentationModel());
    }

    /// <summary>
    /// Enum options are sent as lowercase names so the script receives plain strings.
    /// </summary>
    private object BuildPresentationModel() => new { Presentation.Subtitle, Presentation.BackgroundColor, Presentation.Colors, Presentation.ShowLegend, LegendPosition = Presentation.LegendPosition.ToString().ToLowerInvariant(), Presentation.ShowDataLabels, Presentation.ShowTooltip, Presentation.SharedTooltip, Presentation.ShowExport, Presentation.Animate, Presentation.ShowMarkers, Presentation.EnablePointSelection, Presentation.EnableDrilldown, DrilldownMode = Presentation.Drilldown.Mode.ToString().ToLowerInvariant(), Presentation.EnableSonification, Stacking = Presentation.Stacking.ToString().ToLowerInvariant(), Presentation.DecimalPlaces, Presentation.ValuePrefix, Presentation.ValueSuffix, Presentation.LineWidth, Presentation.DonutInnerSize, Presentation.GaugeMinimum, Presentation.GaugeMaximum, Presentation.UseGradient, Presentation.Compact, XAxis = AxisModel(Presentation.XAxis), YAxis = AxisModel(Presentation.YAxis), SecondaryYAxis = AxisModel(Presentation.SecondaryYAxis), Presentation.ReferenceLines };

    private static object AxisModel(Contracts.AnalyticsAxisOptions axis) => new { axis.Title, Scale = axis.Scale.ToString().ToLowerInvariant(), axis.Minimum, axis.Maximum, axis.Opposite, axis.Reversed, axis.ShowGridLines, axis.LabelFormat };

    /// <summary>
    /// Nothing is destroyed if the module was never loaded or no chart is drawn. Clearing the
    /// signature forces a full render once the data is valid again.
    /// </summary>
    private async Task DestroyChartAsync()
    {
        // Highchart JavaScript objects are not Blazor-managed, so they are torn down explicitly.
        if (_module is null || _lastRenderSignature is null) return;
        await _module.InvokeVoidAsync("destroy", _containerId);
        _lastRenderSignature = null;
    }

    /// <summary>
    /// JSDisconnectedException is ignored because the JS side may already be gone, and the finally
    /// block releases the .NET reference either way.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                await _module.InvokeVoidAsync("destroy", _containerId);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
        finally { _dotNetReference?.Dispose(); }
    }

    /// <summary>
    /// Called from JavaScript; the handler is checked again because the reference persists even if
    /// the handler is later removed.
    /// </summary>
    [JSInvokable]
    public Task OnPointSelected(AnalyticsChartPointSelection selection) =>
        EffectivePointSelected.HasDelegate ? EffectivePointSelected.InvokeAsync(selection) : Task.CompletedTask;

    /// <summary>
    /// Missing, null and undefined become empty strings, strings lose their quotes, and numbers,
    /// booleans, objects and arrays keep their raw JSON text, so 12.50 stays "12.50".
    /// </summary>
    private static string FilterValue(JsonElement? value) => value switch
    {
        null => string.Empty,
        { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
        { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } element => element.GetRawText(),
        { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => string.Empty,
        { } element => element.GetRawText(),
    };

    /// <summary>
    /// Missing or null cells become null data points rather than being converted.
    /// </summary>
    private static double? ChartNumberValue(JsonElement? value) => value is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } ? null : NumberValue(value);
    /// <summary>
    /// These records are serialized both for the render signature and as the argument to the
    /// module's render function.
    /// </summary>
    private sealed record HighchartsModel(string Kind, string Title, string CategoryName, IReadOnlyList<string> Categories, IReadOnlyList<string> CategoryValues, string? SplitName, IReadOnlyList<string>? SplitCategories, IReadOnlyList<string>? SplitValues, IReadOnlyList<string>? SequenceValues, bool OverallMetric, IReadOnlyList<HighchartsRelationship>? Relationships, IReadOnlyList<HighchartsSeries> Series, object Presentation);
    private sealed record HighchartsRelationship(string From, string To, double Weight, int CategoryIndex, string FromLabel, string ToLabel);
    private sealed record HighchartsSeries(string Name, string Type, int YAxis, string? Color, bool Visible, bool ShowDataLabels, IReadOnlyList<double?> Data);
}
