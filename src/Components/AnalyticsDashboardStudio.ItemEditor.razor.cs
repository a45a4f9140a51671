/*
 * Lists the filter control kinds offered for the field type being edited, and holds an editable
 * copy of a dashboard item that converts to and from the AnalyticsDashboardItem contract.
 * FromContract, Create or CreateChart fill the editor, and ToContract builds the contract again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;
using System.Net.Http.Json;
using System.Text.Json;
using System.Globalization;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsDashboardStudio : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The iterator runs again on each enumeration, so it reads _filterEditor's current field type
    /// at that moment. Textbox and Dropdown always come first and None always comes last. For a
    /// Date field the list is Textbox, Dropdown, Calendar, None. If _filterEditor is null, both
    /// checks fail and the list is Textbox, Dropdown, None.
    /// </summary>
    private IEnumerable<AnalyticsFilterControlKind> ControlTypeOptions
    {
        get
        {
            yield return AnalyticsFilterControlKind.Textbox;
            yield return AnalyticsFilterControlKind.Dropdown;

            if (_filterEditor?.FieldType == AnalyticsFieldType.Date)
            {
                yield return AnalyticsFilterControlKind.Calendar;
            }

            if (_filterEditor?.FieldType == AnalyticsFieldType.Number || _filterEditor?.FieldType == AnalyticsFieldType.Bool)
            {
                yield return AnalyticsFilterControlKind.Checkbox;
            }

            yield return AnalyticsFilterControlKind.None;
        }
    }

    private sealed partial class DashboardItemEditor
    {
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Presentation is init-only, so it can be set only in object initializers such as those in
        /// FromContract and CreateChart.
        /// </summary>
        public AnalyticsChartPresentation Presentation { get; init; } = new();
        public int Width { get; set; } = 6;
        public string TitleColor { get; set; } = "#35415a";
        public int TitleFontSize { get; set; } = 16;
        public string TitleFontWeight { get; set; } = "600";
        public string TitleFontFamily { get; set; } = "inherit";
        public bool TitleIsHidden { get; set; }

        /// <summary>
        /// The editor keeps no position of its own; the caller passes order, and it goes into the
        /// layout together with the width and margins.
        /// </summary>
        public AnalyticsDashboardItem ToContract(int order) =>
            new(
                Id,
                ItemKind,
                Title,
                ChartId,
                ChartKind,
                Query,
                new AnalyticsDashboardLayout(order, Width, MarginBefore, MarginAfter),
                new AnalyticsDashboardTitleStyle(TitleColor, TitleFontSize, TitleFontWeight, TitleFontFamily, TitleIsHidden),
                Presentation);

        /// <summary>
        /// A null Presentation becomes a new default instance, so the editor always holds one. Id
        /// is copied, so ToContract on the result returns an item with the same identity.
        /// </summary>
        public static DashboardItemEditor FromContract(AnalyticsDashboardItem item) =>
            new()
            {
                Id = item.Id,
                ItemKind = item.ItemKind,
                Title = item.Title,
                ChartId = item.ChartId,
                ChartKind = item.ChartKind,
                Query = item.Query,
                Presentation = item.Presentation ?? new AnalyticsChartPresentation(),
                Width = item.Layout.Width,
                MarginBefore = item.Layout.MarginBefore,
                MarginAfter = item.Layout.MarginAfter,
                TitleColor = item.TitleStyle.Color,
                TitleFontSize = item.TitleStyle.FontSize,
                TitleFontWeight = item.TitleStyle.FontWeight,
                TitleFontFamily = item.TitleStyle.FontFamily,
                TitleIsHidden = item.TitleStyle.IsHidden
            };

        /// <summary>
        /// Gets a new Guid; every field not set here keeps its default, so Width is 6 and the title
        /// uses #35415a at size 16, weight 600.
        /// </summary>
        public static DashboardItemEditor Create(AnalyticsDashboardItemKind kind, string title) =>
            new()
            {
                Id = Guid.NewGuid(),
                ItemKind = kind,
                Title = title
            };

        /// <summary>
        /// The title starts as the chart's name and can be edited later without changing the chart.
        /// </summary>
        public static DashboardItemEditor CreateChart(AnalyticsChartDefinition chart) =>
            new()
            {
                Id = Guid.NewGuid(),
                ItemKind = AnalyticsDashboardItemKind.Chart,
                Title = chart.Name,
                ChartId = chart.Id,
                ChartKind = chart.Kind,
                Query = chart.Query,
                Presentation = chart.Presentation ?? new AnalyticsChartPresentation(),
                Width = 6
            };
    }
}
