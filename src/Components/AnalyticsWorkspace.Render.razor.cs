/*
 * Builds the whole chart-editor UI by hand with RenderTreeBuilder rather than Razor markup.
 * BuildRenderTree picks one of three states: catalog loading, catalog failed, or catalog ready. In
 * the ready state it hands off to section renderers for the chart library, the four editor tabs,
 * the footer and the preview panel. Each renderer opens a region with the sequence number it is
 * given and numbers its own frames from zero, so helpers can be nested and reused without sequence
 * clashes. Controls read and write the component's shared editor state (joins, filters, measures,
 * _presentation, drill levels) through binders and callbacks, and each callback re-renders the
 * component after it runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Blazor.Components.Filters;
using System.Globalization;
using System.Text.Json;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsWorkspace : ComponentBase
{
    /// <summary>
    /// Pairs a table alias with the text shown for it. Being a record, two instances with the same
    /// alias and label compare equal by value.
    /// </summary>
    private sealed record TableAliasOption(string Alias, string Label);

    /// <summary>
    /// Editable row for one hierarchy drill-down level. Each instance gets a fresh Guid when it is
    /// constructed, so two levels that point at the same FieldKey can still be told apart. FieldKey
    /// starts as an empty string until a field is picked in RenderDrillLevels.
    /// </summary>
    private sealed class DrillLevelEditor
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string FieldKey { get; set; } = "";
    }

    /// <summary>
    /// ChartId and ChartIdChanged follow Blazor's Name/NameChanged pairing, so a parent can bind
    /// the selected chart two-way. OnSaved is an untyped EventCallback, so it passes no data to the
    /// parent.
    /// </summary>
    [Parameter] public Guid? ChartId { get; set; }
    [Parameter] public EventCallback<Guid> ChartIdChanged { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }

    /// <summary>
    /// Recomputed on every read: it keeps the reference rows whose Value is not blank and trims
    /// each one. For rows with values " North ", "" and null, the result is the single entry
    /// "North". ToArray returns a snapshot, so later edits to _referenceRows do not change an array
    /// that was already read.
    /// </summary>
    private IReadOnlyList<string> ReferenceSeries => _referenceRows
        .Where(row => !string.IsNullOrWhiteSpace(row.Value))
        .Select(row => row.Value!.Trim())
        .ToArray();

    private AnalyticsChartSummary? _selectedChart;
    /// <summary>
    /// The list is readonly, so it is only ever changed in place, and ReferenceSeries sees those
    /// changes on its next access.
    /// </summary>
    private readonly List<AnalyticsReferenceValue> _referenceRows = new();
    private bool _isPreviewRestoring;
    /// <summary>
    /// Part of the key given to each reference-filter picker in RenderFilterRow. Changing this
    /// number makes Blazor dispose those pickers and build new ones.
    /// </summary>
    private int _referenceLabelVersion;
    private readonly Dictionary<Guid, string?> _catalogFieldKindOverrides = new();

    /// <summary>
    /// The catalog is requested once when the component initializes. The Try again button in the
    /// error state calls the same LoadCatalogAsync.
    /// </summary>
    protected override async Task OnInitializedAsync() =>
        await LoadCatalogAsync();

    /// <summary>
    /// Clears every piece of preview output together: last previewed query, preview state, result
    /// frame, notice and back history. The Save button is disabled while _previewQuery is null, so
    /// after this call the chart must be previewed again before it can be saved. An empty
    /// _previewHistory also hides the Back button.
    /// </summary>
    private void ClearPreview()
    {
        _previewQuery = null;
        _previewState = null;
        _frame = null;
        _previewNotice = null;
        _previewHistory.Clear();
    }

    /// <summary>
    /// Everything sits inside a fieldset, so one disabled flag turns off every form control at once
    /// while a chart saves, a chart loads or a query runs. The display: contents style keeps the
    /// fieldset from adding a box of its own to the layout.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "analytics-workspace");
        builder.OpenElement(2, "fieldset");
        // Blazor writes a boolean attribute only when it is true, so the fieldset loses disabled
        // as soon as all three flags are false again.
        builder.AddAttribute(3, "disabled", _savingChart || _loadingChart || _runningQuery);
        builder.AddAttribute(4, "style", "display: contents;");
        // The header renders in every state, including while the catalog is still loading.
        RenderHeader(builder, 5);
        // At most one body renders: a spinner while loading, an alert with retry when there is an
        // error and no catalog, or the editor once a catalog exists. An error raised after the
        // catalog loaded falls through to the editor branch and is shown inline in the preview
        // panel. If nothing is loading, no catalog exists and _error is blank, the section holds
        // only the header.
        if (_loadingCatalog)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "analytics-state");
            builder.AddMarkupContent(8, "<span class=\"analytics-spinner\" aria-hidden=\"true\"></span>");
            builder.AddContent(9, Text("Discovering available data…", "جارٍ اكتشاف البيانات المتاحة…"));
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(_error) && _catalog is null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "analytics-alert");
            builder.AddAttribute(12, "role", "alert");
            AddTextElement(builder, 13, "strong", Text("Could not load analytics", "تعذر تحميل التحليلات"));
            AddTextElement(builder, 14, "span", _error);
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "analytics-link-button");
            // Retry calls the same loader used at initialization.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadCatalogAsync));
            builder.AddContent(19, Text("Try again", "حاول مرة أخرى"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_catalog is not null)
        {
            // Layout order is the chart library, then a grid. The grid holds the editor column
            // (tabs, data panel, chart panel with its appearance and interaction sections, footer)
            // and the preview panel beside it.
            RenderChartLibrary(builder, 20);
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "analytics-builder-grid");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "analytics-editor");
            // All four tab panels are always rendered and hidden with the hidden attribute.
            // Switching tabs therefore keeps their DOM and any half-typed input instead of
            // rebuilding them.
            RenderSectionTabs(builder, 25);
            RenderDataSection(builder, 26);
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "analytics-chart-panel");
            RenderChartSection(builder, 29);
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "analytics-configuration-grid");
            RenderAppearanceSection(builder, 32);
            RenderInteractionsSection(builder, 33);
            builder.CloseElement();
            builder.CloseElement();
            RenderEditorFooter(builder, 34);
            builder.CloseElement();
            RenderPreviewPanel(builder, 35);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the eyebrow text, the title and a subtitle. Once a catalog exists, it also shows how
    /// many tables the catalog lists. Its region gives it its own sequence space, so its frames
    /// number from zero wherever the caller places it.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "analytics-header");
        builder.OpenElement(2, "div");
        AddTextElement(builder, 3, "span", Text("Visual analytics", "التحليلات المرئية"), "analytics-eyebrow");
        AddTextElement(builder, 4, "h1", Title);
        AddTextElement(builder, 5, "p", Text("Create a chart, fine-tune it, then add it to any dashboard.", "أنشئ رسماً واضبط إعداداته ثم أضفه إلى أي لوحة معلومات."));
        builder.CloseElement();
        if (_catalog is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "analytics-catalog-count");
            // AddTextElement takes object content, so the table count is passed as an integer and
            // no conversion is needed here.
            AddTextElement(builder, 8, "strong", _catalog.Tables.Count);
            AddTextElement(builder, 9, "span", Text("available tables", "جدولاً متاحاً"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the saved-chart picker: a search box, a select over FilteredCharts, and New and
    /// Delete buttons. Searching only narrows the listed options and never changes
    /// _selectedChartId. That is why the no-match message says the current chart stays open.
    /// </summary>
    private void RenderChartLibrary(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-chart-library");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "analytics-library-label");
        builder.AddAttribute(5, "for", "analytics-chart-search");
        builder.AddContent(6, Text("Search saved charts", "البحث في الرسوم المحفوظة"));
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", "analytics-chart-search");
        builder.AddAttribute(9, "type", "search");
        builder.AddAttribute(10, "class", "analytics-input");
        builder.AddAttribute(11, "placeholder", Text("Find a chart by name…", "ابحث عن رسم بالاسم…"));
        // This is the hand-written form of binding on input. FormatValue fills the value,
        // CreateBinder writes each keystroke back to _chartSearch, and SetUpdatesAttributeName
        // tells the renderer that the event changes value, so the DOM and the field stay in step.
        builder.AddAttribute(12, "value", BindConverter.FormatValue(_chartSearch));
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, value => _chartSearch = value, _chartSearch));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The message appears only when the search text is not blank and no summary matches it. An
        // empty search never shows it, even with no saved charts.
        if (!string.IsNullOrWhiteSpace(_chartSearch) && !_chartSummaries.Any(MatchesChartSearch))
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "role", "status");
            builder.AddContent(16, Text("No matches. Your current chart stays open.", "لا توجد نتائج مطابقة. يظل الرسم الحالي مفتوحاً."));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(17, "select");
        builder.AddAttribute(18, "aria-label", Text("Saved chart", "الرسم المحفوظ"));
        // An unsaved chart has no id, so the select falls back to the empty placeholder option.
        builder.AddAttribute(19, "value", _selectedChartId?.ToString() ?? string.Empty);
        // Disabled while a chart loads or a query runs, and also when there are no saved charts at
        // all.
        builder.AddAttribute(20, "disabled", _loadingChart || _runningQuery || _chartSummaries.Count == 0);
        builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SavedChartChangedAsync));
        // The empty-value placeholder always comes first. Its text depends on whether the current
        // search leaves any charts to pick.
        AddOption(builder, 22, string.Empty, FilteredCharts.Any()
            ? Text("Choose a saved chart", "اختر رسماً محفوظاً")
            : Text("No matching saved charts", "لا توجد رسوم محفوظة مطابقة"));
        // The options sit in their own region and each is keyed by chart id. When the filtered
        // list changes, the renderer matches options to charts rather than by position.
        builder.OpenRegion(23);
        foreach (var chart in FilteredCharts)
        {
            builder.OpenElement(0, "option");
            builder.SetKey(chart.Id);
            builder.AddAttribute(1, "value", chart.Id);
            builder.AddContent(2, LocalizedName(chart.Name, chart.NameAr));
            builder.CloseElement();
        }
        builder.CloseRegion();
        builder.CloseElement();
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "analytics-secondary-button");
        builder.AddAttribute(27, "disabled", _loadingChart || _runningQuery);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewChart));
        builder.AddContent(29, "+ ");
        builder.AddContent(30, Text("New chart", "رسم جديد"));
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "analytics-secondary-button is-danger");
        // Delete needs a saved chart, that is an id, and is blocked while saving, running a query
        // or loading.
        builder.AddAttribute(34, "disabled", !_selectedChartId.HasValue || _savingChart || _runningQuery || _loadingChart);
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteChartAsync));
        builder.AddContent(36, Text("Delete chart", "حذف الرسم"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders an ARIA tablist with one button per entry in EditorSections. Only the selected tab
    /// has tabindex 0 and the rest -1, so keyboard Tab reaches the strip once; key presses go to
    /// HandleSectionKeyDownAsync with the section name. Each tab's id and aria-controls pair with
    /// the panel ids analytics-panel-&lt;section&gt;, which the section renderers hard-code. A new
    /// section name must therefore match in both places.
    /// </summary>
    private void RenderSectionTabs(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-editor-tabs");
        builder.AddAttribute(2, "role", "tablist");
        builder.AddAttribute(3, "aria-label", Text("Chart setup", "إعداد الرسم"));
        foreach (var section in EditorSections)
        {
            // The loop reuses the same sequence numbers on each pass without a key, so the
            // renderer matches tab buttons by position. That holds while EditorSections keeps a
            // fixed order.
            var selected = _activeSection == section;
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "role", "tab");
            builder.AddAttribute(7, "id", "analytics-tab-" + section);
            builder.AddAttribute(8, "aria-controls", "analytics-panel-" + section);
            builder.AddAttribute(9, "aria-selected", selected ? "true" : "false");
            builder.AddAttribute(10, "tabindex", selected ? 0 : -1);
            builder.AddAttribute(11, "class", selected ? "is-selected" : string.Empty);
            builder.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => HandleSectionKeyDownAsync(args, section)));
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeSection = section));
            // Each button's element reference is stored in _sectionTabs under its section name and
            // replaced on every render, so other code can move focus to a specific tab.
            builder.AddElementReferenceCapture(14, reference => _sectionTabs[section] = reference);
            builder.AddContent(15, SectionName(section));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Step 1 panel. It holds the mode switch, table search and starting-table select, a summary
    /// chip and reference label editor for the chosen table, the join list, filters, and sort and
    /// limit options. Easy and Advanced mode share this panel. They differ in wording, in extra
    /// details such as schema and table key, and in how each join card renders.
    /// </summary>
    private void RenderDataSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", "analytics-panel-data");
        builder.AddAttribute(2, "role", "tabpanel");
        builder.AddAttribute(3, "aria-labelledby", "analytics-tab-data");
        // hidden keeps the panel in the DOM but out of view whenever another tab is active.
        builder.AddAttribute(4, "hidden", _activeSection != "data");
        RenderModeBar(builder, 5);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "analytics-panel analytics-data-panel");
        AddStepTitle(builder, 8, "1", Text("Choose your data", "اختر بياناتك"), _isAdvancedMode
            ? Text("Start with any permitted table or view.", "ابدأ بأي جدول أو عرض مسموح.")
            : Text("Pick the information you want to explore.", "اختر المعلومات التي تريد استكشافها."));

        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "analytics-label");
        builder.AddAttribute(11, "for", "analytics-table-search");
        builder.AddContent(12, _isAdvancedMode ? Text("Find a table", "ابحث عن جدول") : Text("Find data", "ابحث عن بيانات"));
        builder.CloseElement();
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "id", "analytics-table-search");
        builder.AddAttribute(15, "class", "analytics-input");
        builder.AddAttribute(16, "placeholder", _isAdvancedMode
            ? Text("Search by table or schema", "ابحث باسم الجدول أو المخطط")
            : Text("Search available data", "ابحث في البيانات المتاحة"));
        builder.AddAttribute(17, "value", BindConverter.FormatValue(_tableSearch));
        builder.AddAttribute(18, "oninput", EventCallback.Factory.CreateBinder(this, value => _tableSearch = value, _tableSearch));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "class", "analytics-label");
        builder.AddAttribute(21, "for", "analytics-start-table");
        builder.AddContent(22, _isAdvancedMode ? Text("Starting table", "الجدول الأساسي") : Text("Start with", "ابدأ بـ"));
        builder.CloseElement();
        builder.OpenElement(23, "select");
        builder.AddAttribute(24, "id", "analytics-start-table");
        builder.AddAttribute(25, "class", "analytics-select");
        // The value is set directly, without a binder. _sourceTableKey therefore changes only
        // through SourceTableChanged, which receives the raw ChangeEventArgs.
        builder.AddAttribute(26, "value", _sourceTableKey);
        builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SourceTableChanged));
        // Only tables that pass the current search are listed. If the search excludes the chosen
        // table, its option is not rendered, while _sourceTableKey keeps its value.
        foreach (var table in FilteredTables)
        {
            builder.OpenElement(28, "option");
            // Keyed by table key, so options keep their identity as the search narrows or widens
            // the list.
            builder.SetKey(table.Id.Key);
            builder.AddAttribute(29, "value", table.Id.Key);
            builder.AddContent(30, table.DisplayName);
            // Advanced mode appends the schema and marks EF-mapped tables, giving text such as
            // "Orders (sales) · EF".
            if (_isAdvancedMode)
            {
                builder.AddContent(31, $" ({table.Id.Schema})");
                builder.AddContent(32, table.IsEfMapped ? " · EF" : string.Empty);
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // SourceTable may be null before a table is chosen. The chip and the reference label
        // editor render only when it exists.
        if (SourceTable is not null)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "analytics-table-chip");
            builder.AddMarkupContent(35, "<span class=\"analytics-table-icon\">▦</span>");
            builder.OpenElement(36, "div");
            AddTextElement(builder, 37, "strong", SourceTable.DisplayName);
            builder.OpenElement(38, "small");
            builder.AddContent(39, SourceTable.Columns.Count);
            builder.AddContent(40, " ");
            builder.AddContent(41, Text("available fields", "حقلاً متاحاً"));
            if (_isAdvancedMode)
            {
                builder.AddContent(42, " · ");
                builder.AddContent(43, SourceTable.Id.Key);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The editor receives the catalog, the chosen table and a callback.
            // ReferenceLabelsChangedAsync runs whenever the editor reports a change.
            builder.OpenComponent<AnalyticsReferenceLabelEditor>(44);
            builder.AddComponentParameter(45, "Catalog", _catalog);
            builder.AddComponentParameter(46, "Table", SourceTable);
            builder.AddComponentParameter(47, "Changed", EventCallback.Factory.Create(this, ReferenceLabelsChangedAsync));
            builder.CloseComponent();
        }

        builder.AddMarkupContent(48, "<div class=\"analytics-section-divider\"></div>");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "analytics-inline-heading");
        builder.OpenElement(51, "div");
        AddTextElement(builder, 52, "h3", _isAdvancedMode ? Text("Combine tables", "ربط الجداول") : Text("Add related data", "أضف بيانات مرتبطة"));
        AddTextElement(builder, 53, "p", _isAdvancedMode
            ? Text("Use a suggested link or choose matching fields yourself.", "استخدم رابطاً مقترحاً أو اختر الحقول المتطابقة بنفسك.")
            : Text("Choose what else you need; Sailor will connect it.", "اختر ما تحتاجه أيضاً وسيتولى Sailor ربطه."));
        builder.CloseElement();
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "class", "analytics-secondary-button");
        // CanAddJoin decides whether another join may be added. The button label changes with the
        // mode, but it calls the same AddJoin in both modes.
        builder.AddAttribute(57, "disabled", !CanAddJoin);
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddJoin));
        builder.AddContent(59, "+ ");
        builder.AddContent(60, _isAdvancedMode ? Text("Add table", "أضف جدولاً") : Text("Add related data", "أضف بيانات مرتبطة"));
        builder.CloseElement();
        builder.CloseElement();

        // Three empty-state messages are possible. In Easy mode, when RelatedTableOptions for the
        // first join (_joins.Count is 0 here) finds nothing, the text points to Advanced mode. In
        // Advanced mode it says there are no extra tables. Otherwise Easy mode suggests adding
        // related data only when needed.
        if (_joins.Count == 0)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "analytics-empty-small");
            builder.AddContent(63, !_isAdvancedMode && RelatedTableOptions(_joins.Count).Count == 0
                ? Text("No automatic connections are available. Use Advanced mode to connect other data.", "لا توجد روابط تلقائية متاحة. استخدم الوضع المتقدم لربط بيانات أخرى.")
                : _isAdvancedMode
                    ? Text("No extra tables yet.", "لا توجد جداول إضافية بعد.")
                    : Text("Add related data only when you need more context.", "أضف بيانات مرتبطة فقط عندما تحتاج إلى سياق إضافي."));
            builder.CloseElement();
        }
        // Every join card uses sequence 64 inside its own region, with no key, so cards are
        // matched to joins by position. The index is passed on for numbering and removal.
        for (var index = 0; index < _joins.Count; index++)
            RenderJoin(builder, 64, index, _joins[index]);

        // Filters and sort/limit options belong to the data panel, so they are hidden along with
        // it on other tabs.
        RenderFilters(builder, 65);
        RenderResultOptions(builder, 66);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Two toggle buttons, Easy and Advanced, sit in a labelled group. AddModeButton marks as
    /// pressed the button whose mode matches _isAdvancedMode.
    /// </summary>
    private void RenderModeBar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-mode-bar");
        builder.OpenElement(2, "div");
        AddTextElement(builder, 3, "strong", Text("How would you like to build?", "كيف تريد إنشاء التحليل؟"));
        AddTextElement(builder, 4, "span", Text("Easy mode handles data connections for you. Advanced mode gives you full control.", "الوضع السهل يتولى ربط البيانات تلقائياً، والمتقدم يمنحك التحكم الكامل."));
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "analytics-mode-switch");
        builder.AddAttribute(7, "role", "group");
        builder.AddAttribute(8, "aria-label", Text("Builder mode", "وضع الإنشاء"));
        AddModeButton(builder, 9, false, Text("Easy", "سهل"), Text("Recommended", "موصى به"));
        AddModeButton(builder, 10, true, Text("Advanced", "متقدم"), Text("Custom connections", "روابط مخصصة"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// selected is true when this button's mode equals the current one, for example advanced=false
    /// while _isAdvancedMode is false. aria-pressed exposes that state to assistive technology. A
    /// click calls SetMode with this button's own value, even when that mode is already active.
    /// </summary>
    private void AddModeButton(RenderTreeBuilder builder, int sequence, bool advanced, string name, string description)
    {
        var selected = _isAdvancedMode == advanced;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", selected ? "is-selected" : string.Empty);
        builder.AddAttribute(3, "aria-pressed", selected ? "true" : "false");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(advanced)));
        AddTextElement(builder, 5, "strong", name);
        AddTextElement(builder, 6, "small", description);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one numbered card; index 0 shows "Join 1". The index arrives as a method parameter,
    /// so each remove lambda captures its own copy. A lambda capturing the caller's for-loop
    /// variable directly would see the loop's final value on every button.
    /// </summary>
    private void RenderJoin(RenderTreeBuilder builder, int sequence, int index, JoinEditor join)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-join-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "analytics-join-header");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, Text("Join", "ربط"));
        builder.AddContent(6, " ");
        builder.AddContent(7, index + 1);
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "analytics-icon-button");
        builder.AddAttribute(11, "title", Text("Remove this and later joins", "حذف هذا الربط وما بعده"));
        // The title warns that this join and those after it are removed. RemoveJoin receives the
        // zero-based index.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveJoin(index)));
        builder.AddContent(13, "×");
        builder.CloseElement();
        builder.CloseElement();
        // The mode chooses the body: explicit table and column editors in Advanced mode, or a
        // related-data picker in Easy mode.
        if (_isAdvancedMode)
            RenderAdvancedJoin(builder, 14, index, join);
        else
            RenderEasyJoin(builder, 15, index, join);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lets the user set every part of a join: source alias, target table, the two matching columns
    /// and the join kind. The From list offers only what TablesBefore(index) returns, so a join can
    /// read from tables placed before it but not from later ones. Each select routes its change
    /// through a dedicated handler so that related fields can be updated together.
    /// </summary>
    private void RenderAdvancedJoin(RenderTreeBuilder builder, int sequence, int index, JoinEditor join)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-form-row");
        builder.OpenElement(2, "div");
        AddTextElement(builder, 3, "label", Text("From", "من"), "analytics-label");
        AddChangeSelect(builder, 4, Text("Join from table", "الجدول المصدر للربط"), join.LeftAlias,
            value => LeftAliasChanged(join, value),
            TablesBefore(index).Select(option => (option.Alias, option.Label)));
        builder.CloseElement();
        builder.OpenElement(5, "div");
        AddTextElement(builder, 6, "label", Text("Add", "إضافة"), "analytics-label");
        // The target list is the whole catalog, not the search-filtered list, with the schema in
        // each label, for example "Orders (sales)".
        AddChangeSelect(builder, 7, Text("Join to table", "الجدول المراد ربطه"), join.RightTableKey,
            value => RightTableChanged(join, value),
            _catalog!.Tables.Select(table => (table.Id.Key, $"{table.DisplayName} ({table.Id.Schema})")));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "analytics-match-row");
        // The column lists follow the current left alias and right table, so changing either of
        // them refills the matching-field selects on the next render.
        AddChangeSelect(builder, 10, Text("Matching source field", "حقل المصدر المتطابق"), join.LeftColumn,
            value => LeftColumnChanged(join, value),
            ColumnsForAlias(join.LeftAlias).Select(column => (column.Name, column.DisplayName)));
        builder.AddMarkupContent(11, "<span>=</span>");
        AddChangeSelect(builder, 12, Text("Matching destination field", "حقل الوجهة المتطابق"), join.RightColumn,
            value => RightColumnChanged(join, value),
            ColumnsForTable(join.RightTableKey).Select(column => (column.Name, column.DisplayName)));
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "analytics-form-row analytics-join-footer");
        builder.OpenElement(15, "select");
        builder.AddAttribute(16, "class", "analytics-select");
        builder.AddAttribute(17, "aria-label", Text("Which rows to include", "الصفوف المراد تضمينها"));
        // Join kind is bound two-way. Inner keeps only matching rows; Left keeps every row from
        // the starting side, as the option labels state.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(join.Kind));
        builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => join.Kind = value, join.Kind));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 20, AnalyticsJoinKind.Inner, Text("Only matching rows", "الصفوف المتطابقة فقط"));
        AddOption(builder, 21, AnalyticsJoinKind.Left, Text("Keep every starting row", "الاحتفاظ بكل صف أساسي"));
        builder.CloseElement();
        builder.OpenElement(22, "span");
        // The is-suggested class and the badge text both follow join.IsSuggested. The badge shows
        // "Database relationship" or "Manual relationship".
        builder.AddAttribute(23, "class", "analytics-suggestion " + (join.IsSuggested ? "is-suggested" : string.Empty));
        builder.AddContent(24, join.IsSuggested
            ? Text("Database relationship", "علاقة من قاعدة البيانات")
            : Text("Manual relationship", "علاقة يدوية"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Easy mode hides column choices. The user picks related data, and the available connections
    /// come from EasyConnectionOptions. selected is the first option MatchesConnection accepts, or
    /// null when the join's current columns match none of them. The null case covers a join whose
    /// columns were set in Advanced mode, which the placeholder below calls the current custom
    /// connection.
    /// </summary>
    private void RenderEasyJoin(RenderTreeBuilder builder, int sequence, int index, JoinEditor join)
    {
        var options = EasyConnectionOptions(index, join);
        var selected = options.FirstOrDefault(option => MatchesConnection(join, option));
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        AddTextElement(builder, 1, "label", Text("Related data", "البيانات المرتبطة"), "analytics-label");
        // Tables come from EasyTablesForJoin for this position. A change goes through
        // EasyRightTableChanged together with the join index.
        AddChangeSelect(builder, 2, Text("Related data", "البيانات المرتبطة"), join.RightTableKey,
            value => EasyRightTableChanged(index, join, value),
            EasyTablesForJoin(index, join).Select(table => (table.Id.Key, table.DisplayName)));
        builder.CloseElement();

        // The connection picker appears only when there is a choice to make: several options, or a
        // join that is flagged as needing one. With a single option and no pending choice, the
        // picker stays hidden and the status line reports an automatic connection for a suggested
        // join.
        if (options.Count > 1 || join.NeedsConnectionChoice)
        {
            // Building the id from the alias makes it unique per join, so each label's for
            // attribute points at its own select.
            var connectionId = "analytics-connection-" + join.Alias;
            builder.OpenElement(3, "div");
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", "analytics-label");
            builder.AddAttribute(6, "for", connectionId);
            builder.AddContent(7, Text("Connect using", "الربط باستخدام"));
            builder.CloseElement();
            builder.OpenElement(8, "select");
            builder.AddAttribute(9, "id", connectionId);
            builder.AddAttribute(10, "class", "analytics-select");
            builder.AddAttribute(11, "value", selected is null ? string.Empty : ConnectionKey(selected));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => EasyConnectionChanged(index, join, e.Value?.ToString())));
            // When no option matches, a disabled, preselected placeholder is added. The select
            // then shows a prompt, or "Current custom connection", instead of silently displaying
            // the first real option as if it were active.
            if (selected is null)
            {
                builder.OpenElement(13, "option");
                builder.AddAttribute(14, "value", string.Empty);
                builder.AddAttribute(15, "disabled");
                builder.AddAttribute(16, "selected");
                builder.AddContent(17, join.NeedsConnectionChoice
                    ? Text("Choose a connection…", "اختر طريقة الربط…")
                    : Text("Current custom connection", "الربط المخصص الحالي"));
                builder.CloseElement();
            }
            foreach (var option in options)
                AddOption(builder, 18, ConnectionKey(option), ConnectionLabel(index, option));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        // The status row shows a check mark for a suggested join and an exclamation mark
        // otherwise. The is-custom class is added only for the non-suggested case.
        builder.AddAttribute(20, "class", "analytics-easy-connection " + (join.IsSuggested ? string.Empty : "is-custom"));
        AddTextElement(builder, 21, "span", join.IsSuggested ? "✓" : "!");
        builder.OpenElement(22, "div");
        // Heading priority: a pending connection choice comes first. Next come suggested joins,
        // which read "your choice" when several options existed and "automatically" otherwise.
        // Custom joins come last.
        AddTextElement(builder, 23, "strong", join.NeedsConnectionChoice
            ? Text("Choose which connection to use", "اختر طريقة الربط المطلوبة")
            : join.IsSuggested
                ? options.Count > 1
                    ? Text("Connected using your choice", "تم الربط حسب اختيارك")
                    : Text("Connected automatically", "تم الربط تلقائياً")
                : Text("Custom connection", "ربط مخصص"));
        // The detail line follows the same priority. Custom joins are described as editable only
        // from Advanced mode, because Easy mode offers no column controls.
        AddTextElement(builder, 24, "small", join.NeedsConnectionChoice
            ? Text("These tables have more than one link. Choose the one that answers your question.", "توجد عدة روابط بين الجدولين. اختر الرابط المناسب لسؤالك.")
            : join.IsSuggested
                ? EasyConnectionSummary(join)
                : Text("Switch to Advanced mode to review or edit it.", "انتقل إلى الوضع المتقدم لمراجعته أو تعديله."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A collapsible list of chart-wide filters, with the current count in the summary. Each
    /// FilterEditor renders through RenderFilterRow under the same sequence number, and "Add
    /// filter" calls AddFilter.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "analytics-filters");
        builder.OpenElement(2, "summary");
        builder.AddContent(3, Text("Filters", "عوامل التصفية"));
        builder.AddContent(4, " ");
        AddTextElement(builder, 5, "span", _filters.Count);
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "analytics-filter-body");
        foreach (var filter in _filters)
            RenderFilterRow(builder, 8, filter);
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "analytics-link-button");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFilter));
        builder.AddContent(13, "+ ");
        builder.AddContent(14, Text("Add filter", "أضف عامل تصفية"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One filter row: field, operator and, when the operator needs it, a value. Reference fields
    /// get a searchable picker for the equality and list operators. Every other case uses a plain
    /// text input bound to Value. The row ends with a remove button.
    /// </summary>
    private void RenderFilterRow(RenderTreeBuilder builder, int sequence, FilterEditor filter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-filter-row");
        AddChangeSelect(builder, 2, Text("Filter field", "حقل التصفية"), filter.FieldKey,
            value => ChangeChartFilterField(filter, value),
            AvailableFields.Select(field => (field.Key, field.Label)));
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "analytics-select");
        builder.AddAttribute(5, "aria-label", Text("Filter condition", "شرط التصفية"));
        builder.AddAttribute(6, "value", BindConverter.FormatValue(filter.Operator));
        // The operator is bound directly, and the value controls below are chosen again on the
        // next render.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, value => filter.Operator = value, filter.Operator));
        builder.SetUpdatesAttributeName("value");
        // Reference filters take their operator list from SeriesFilterOperators(filter); other
        // filters use the shared FilterOperators.
        IEnumerable<AnalyticsFilterOperator> operators = IsReferenceFilter(filter) ? SeriesFilterOperators(filter) : FilterOperators;
        foreach (var option in operators)
            AddOption(builder, 8, option, FilterName(option));
        builder.CloseElement();

        // IsEmpty and IsNotEmpty compare against nothing, so no value control renders for them.
        // Any Value already on the filter is left as it is.
        if (filter.Operator is not (AnalyticsFilterOperator.IsNotEmpty or AnalyticsFilterOperator.IsEmpty))
        {
            // The picker is used only for Equal, NotEqual, In and NotIn on reference fields. Any
            // other operator offered for a reference field falls through to the text input.
            if (IsReferenceFilter(filter) && filter.Operator is (AnalyticsFilterOperator.Equal or AnalyticsFilterOperator.NotEqual or AnalyticsFilterOperator.In or AnalyticsFilterOperator.NotIn))
            {
                builder.OpenComponent<AnalyticsDashboardFilterInput>(9);
                builder.AddComponentParameter(10, "Filter", SeriesFilterControl(filter));
                // The picker receives both the single Value and the Values list. Equality
                // operators use one, In and NotIn the other.
                builder.AddComponentParameter(11, "Selection", new AnalyticsDashboardFilterSelection(filter.Value, filter.Values, null, null, null, false));
                // A new selection is written back through SetSeriesFilterValue, which receives the
                // whole selection object.
                builder.AddComponentParameter(12, "SelectionChanged", EventCallback.Factory.Create<AnalyticsDashboardFilterSelection>(this, selection => SetSeriesFilterValue(filter, selection)));
                // Both delegates call SearchSeriesFilterValuesAsync. A typed search passes its
                // text and skip offset with null values. Label resolution passes an empty search,
                // skip 0 and the list of selected values.
                builder.AddComponentParameter(13, "SearchValues", new Func<string, int, CancellationToken, Task<AnalyticsFilterValuesPage>>(
                    (search, skip, cancellationToken) => SearchSeriesFilterValuesAsync(filter, search, skip, cancellationToken, null)));
                builder.AddComponentParameter(14, "UseReferenceLabels", true);
                builder.AddComponentParameter(15, "ResolveSelectedLabels", new Func<List<string>, CancellationToken, Task<AnalyticsFilterValuesPage>>(
                    (values, cancellationToken) => SearchSeriesFilterValuesAsync(filter, string.Empty, 0, cancellationToken, values)));
                // The key combines filter id, field, operator and _referenceLabelVersion. A change
                // to any of them makes Blazor dispose this picker and create a new one, dropping
                // whatever it held for the old field or labels.
                builder.SetKey((filter.Id, filter.FieldKey, filter.Operator, _referenceLabelVersion));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(16, "input");
                builder.AddAttribute(17, "class", "analytics-input");
                builder.AddAttribute(18, "aria-label", Text("Filter value", "قيمة التصفية"));
                builder.AddAttribute(19, "placeholder", Text("Value", "القيمة"));
                builder.AddAttribute(20, "value", BindConverter.FormatValue(filter.Value));
                // This input commits on change, which happens on blur or Enter, not on each
                // keystroke.
                builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => filter.Value = value, filter.Value));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
        }
        // Removal takes this FilterEditor instance out of _filters by reference.
        AddRemoveButton(builder, 22, Text("Remove filter", "حذف عامل التصفية"), () => _filters.Remove(filter));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Sort and limit controls. "None" is always the first sort choice. The remaining choices
    /// depend on the chart kind.
    /// </summary>
    private void RenderResultOptions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "analytics-config-panel analytics-data-options");
        AddTextElement(builder, 2, "summary", Text("Sort and limit results", "ترتيب النتائج وتحديد عددها"));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "analytics-config-body");
        builder.OpenElement(5, "label");
        AddTextElement(builder, 6, "span", Text("Sort results", "ترتيب النتائج"));
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "class", "analytics-select");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_sortBy));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value => _sortBy = value, _sortBy));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 11, "None", Text("No sorting", "بدون ترتيب"));
        // Tables list TableSortOptions as key/label pairs. Other kinds offer Category, only when
        // the kind has a category, and PrimaryValue, each labelled like the matching input.
        if (IsTableKind(_chartKind))
        {
            foreach (var (sortKey, sortLabel) in TableSortOptions)
                AddOption(builder, 12, sortKey, sortLabel);
        }
        else
        {
            if (HasCategory)
                AddOption(builder, 13, "Category", CategoryInputLabel);
            AddOption(builder, 14, "PrimaryValue", ValueInputLabel);
        }
        builder.CloseElement();
        builder.CloseElement();
        // The 1–500 range reaches the browser as min and max attributes. The binder passes on any
        // integer the browser submits.
        AddIntSetting(builder, 15, Text("Maximum results", "الحد الأقصى للنتائج"), _resultLimit, value => _resultLimit = value, 1, 500);
        AddCheckSetting(builder, 16, Text("Descending order", "ترتيب تنازلي"), _sortDescending, value => _sortDescending = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Step 2 panel. It holds the chart kind, kind-specific options and notices for saved charts
    /// with older settings. Below those come the primary series and, depending on the kind, the
    /// gauge scale, extra series or table columns.
    /// </summary>
    private void RenderChartSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", "analytics-panel-chart");
        builder.AddAttribute(2, "class", "analytics-panel");
        builder.AddAttribute(3, "role", "tabpanel");
        builder.AddAttribute(4, "aria-labelledby", "analytics-tab-chart");
        builder.AddAttribute(5, "hidden", _activeSection != "chart");
        AddStepTitle(builder, 6, "2", Text("Build the chart", "إنشاء الرسم"),
            Text("Choose a visual, then tell it what to show and calculate.", "اختر شكلاً ثم حدد ما تريد عرضه وحسابه."));

        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "analytics-label");
        builder.AddAttribute(9, "for", "analytics-chart-kind");
        builder.AddContent(10, Text("Chart type", "نوع الرسم"));
        builder.CloseElement();
        builder.OpenElement(11, "select");
        builder.AddAttribute(12, "id", "analytics-chart-kind");
        builder.AddAttribute(13, "class", "analytics-select analytics-kind-picker");
        builder.AddAttribute(14, "aria-label", Text("Chart type", "نوع الرسم"));
        builder.AddAttribute(15, "value", _chartKind);
        builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChartKindChanged));
        // A saved chart can hold a kind that is no longer offered. A disabled option for that kind
        // lets the select still show the current value, labelled as the existing type, while
        // keeping it from being picked again.
        if (!SelectableChartKinds.Contains(_chartKind))
        {
            builder.OpenElement(17, "option");
            builder.AddAttribute(18, "value", _chartKind);
            builder.AddAttribute(19, "disabled");
            builder.AddContent(20, ChartName(_chartKind));
            builder.AddContent(21, " — ");
            builder.AddContent(22, Text("Existing chart type", "نوع الرسم المحفوظ"));
            builder.CloseElement();
        }
        foreach (var kind in SelectableChartKinds)
            AddOption(builder, 23, kind, ChartName(kind));
        builder.CloseElement();

        // Funnel and Pyramid can show values per category or as overall totals. The select maps
        // _legacyOverallMetric to the strings "overall" and "category", and MetricScopeSelected
        // handles changes.
        if (_chartKind is AnalyticsChartKind.Funnel or AnalyticsChartKind.Pyramid)
        {
            builder.OpenElement(24, "label");
            builder.AddAttribute(25, "class", "analytics-label");
            builder.AddAttribute(26, "for", "analytics-metric-scope");
            builder.AddContent(27, Text("Show values", "عرض القيم"));
            builder.CloseElement();
            builder.OpenElement(28, "select");
            builder.AddAttribute(29, "id", "analytics-metric-scope");
            builder.AddAttribute(30, "class", "analytics-select");
            builder.AddAttribute(31, "value", _legacyOverallMetric ? "overall" : "category");
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, MetricScopeSelected));
            builder.OpenElement(33, "option");
            builder.AddAttribute(34, "value", "category");
            // Each option also carries a selected flag that matches the select's value, so the
            // browser shows the right option from the first render.
            builder.AddAttribute(35, "selected", !_legacyOverallMetric);
            builder.AddContent(36, Text("By category", "حسب الفئة"));
            builder.CloseElement();
            builder.OpenElement(37, "option");
            builder.AddAttribute(38, "value", "overall");
            builder.AddAttribute(39, "selected", _legacyOverallMetric);
            builder.AddContent(40, Text("Overall totals", "القيم الإجمالية"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(41, "p");
        builder.AddAttribute(42, "class", "analytics-config-help");
        builder.AddAttribute(43, "id", "analytics-chart-input-hint");
        builder.AddContent(44, ChartInputHint);
        builder.CloseElement();
        // Each legacy flag adds its own status notice, and several can appear together.
        if (_legacyOverallMetric)
            AddHelpText(builder, 45, Text("Each series calculates one overall value across all matching rows, with no category grouping.", "تحسب كل سلسلة قيمة إجمالية واحدة لكل الصفوف المطابقة دون تجميع حسب الفئات."), "status");
        if (_legacyForceRelationship)
            AddHelpText(builder, 46, Text("This saved chart keeps its original network links. New Force charts use signed stacked bars.", "يحتفظ هذا الرسم المحفوظ بروابط الشبكة الأصلية. تستخدم رسوم Force الجديدة أعمدة مكدسة موجبة وسالبة."), "status");
        // This notice carries a button, so the grouped metric becomes a single total only when the
        // user asks for it through ConvertMetricToTotal.
        if (_legacyMetricCategory)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "analytics-config-help");
            builder.AddAttribute(49, "role", "status");
            builder.AddContent(50, Text("This saved chart uses the first grouped result, not a total. Its grouping is kept until you choose to convert it.", "يستخدم هذا الرسم المحفوظ أول نتيجة مجمعة لا الإجمالي. يُحفظ التجميع حتى تختار تحويله."));
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "class", "analytics-link-button");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConvertMetricToTotal));
            builder.AddContent(55, Text("Use one overall calculation", "استخدم حساباً إجمالياً واحداً"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Counts the primary series plus the extra ones. With MaximumSeries at 3 and three extra
        // measures, 3 + 1 = 4 > 3, so the alert shows. Tables are exempt because their extra
        // measures act as columns.
        if (!IsTableKind(_chartKind) && _additionalMeasures.Count + 1 > MaximumSeries)
            AddHelpText(builder, 56, Text(
                $"This chart uses {MaximumSeries} series. Remove the extra series below before previewing or saving; they will not be silently discarded.",
                $"يستخدم هذا الرسم {MaximumSeries} من السلاسل. احذف السلاسل الزائدة أدناه قبل المعاينة أو الحفظ؛ لن تُحذف تلقائياً."), "alert");

        // Render order: the primary series always; the gauge scale for gauge kinds; extra series
        // for every non-table kind; columns for tables. The last two conditions are opposites, so
        // exactly one of them renders.
        RenderPrimarySeries(builder, 57);
        if (InputFamily == ChartInputFamily.Gauge)
            RenderGaugeScale(builder, 58);
        if (!IsTableKind(_chartKind))
            RenderAdditionalSeries(builder, 59);
        if (IsTableKind(_chartKind))
            RenderTableColumns(builder, 60);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Fields for the first series. Which field selects appear depends on the kind's flags:
    /// category, relationship target, split and value. Non-table kinds add a calculation select, a
    /// series name, per-series filters and, when allowed, type and axis. Tables instead show
    /// editable headings for their first two columns.
    /// </summary>
    private void RenderPrimarySeries(RenderTreeBuilder builder, int sequence)
    {
        var isTable = IsTableKind(_chartKind);
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-series-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "analytics-form-row analytics-chart-fields");
        if (HasCategory)
            AddFieldSelect(builder, 4, "analytics-category", CategoryInputLabel, _categoryFieldKey,
                value => _categoryFieldKey = value, Text("Choose a field", "اختر حقلاً"));
        if (UsesRelationshipFields)
            AddFieldSelect(builder, 5, "analytics-relationship-target", Text("To", "إلى"), _relationshipTargetFieldKey,
                value => _relationshipTargetFieldKey = value, Text("Choose the destination field", "اختر حقل الوجهة"));
        if (HasSplitField)
        {
            // The split label depends on the kind. BarRace calls it the time or step field, Donut
            // and Sunburst call it the outer ring breakdown, and every other kind shows it as
            // optional.
            var splitLabel = _chartKind == AnalyticsChartKind.BarRace
                ? Text("Time / step field", "حقل الزمن / الخطوة")
                : _chartKind is AnalyticsChartKind.Donut or AnalyticsChartKind.Sunburst
                    ? Text("Outer ring breakdown", "تفصيل الحلقة الخارجية")
                    : Text("Split by (optional)", "التقسيم حسب (اختياري)");
            // The new split key is stored first, then SplitFieldChanged runs, so that method sees
            // the new value.
            AddFieldSelect(builder, 6, "analytics-split", splitLabel, _splitFieldKey,
                value => { _splitFieldKey = value; SplitFieldChanged(); }, Text("No breakdown", "دون تقسيم"));
        }
        // An empty value key means counting rows for charts, or no second column for tables. After
        // each change the key is stored and NormalizeCalculation runs.
        AddFieldSelect(builder, 7, "analytics-value", ValueInputLabel, _valueFieldKey,
            value => { _valueFieldKey = value; NormalizeCalculation(); },
            isTable ? Text("No second field", "من دون حقل ثانٍ") : Text("Number of rows", "عدد الصفوف"));
        if (!isTable)
        {
            builder.OpenElement(8, "div");
            builder.OpenElement(9, "label");
            builder.AddAttribute(10, "class", "analytics-label");
            builder.AddAttribute(11, "for", "analytics-calculation");
            builder.AddContent(12, Text("How to calculate", "طريقة الحساب"));
            builder.CloseElement();
            builder.OpenElement(13, "select");
            builder.AddAttribute(14, "id", "analytics-calculation");
            builder.AddAttribute(15, "class", "analytics-select");
            builder.AddAttribute(16, "value", BindConverter.FormatValue(_calculation));
            builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, value => _calculation = value, _calculation));
            builder.SetUpdatesAttributeName("value");
            // The current calculation goes in alongside AllowedCalculations. AddCalculationOptions
            // adds a disabled placeholder when the current value is not allowed.
            AddCalculationOptions(builder, 18, AllowedCalculations, _calculation);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!isTable)
        {
            builder.OpenElement(19, "label");
            builder.AddAttribute(20, "class", "analytics-primary-series-name");
            AddTextElement(builder, 21, "span", Text("Series name", "اسم السلسلة"), "analytics-label");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "class", "analytics-input");
            builder.AddAttribute(24, "placeholder", Text("For example: Total tasks", "مثلاً: إجمالي المهام"));
            builder.AddAttribute(25, "value", BindConverter.FormatValue(_primarySeriesName));
            builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => _primarySeriesName = value, _primarySeriesName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // The primary series' filter list is rendered through the same SeriesFilterEditor used
            // for each extra measure.
            builder.AddContent(27, SeriesFilterEditor(_primaryFilters));
            // Type and axis selects appear when the kind allows per-series types. They also appear
            // for a Cartesian chart whose primary series already has a non-default type, so that
            // type stays visible and editable. && binds tighter than ||, so the Cartesian check
            // applies only to the second alternative.
            if (CanChooseSeriesType || InputFamily == ChartInputFamily.Cartesian && PrimarySeriesAppearance.Type != default)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "analytics-series-row");
                AddSeriesTypeSelect(builder, 30, Text("Series chart type", "نوع رسم السلسلة"), null,
                    PrimarySeriesAppearance.Type, value => PrimarySeriesAppearance.Type = value);
                AddAxisSelect(builder, 31, Text("Series axis", "محور السلسلة"), null,
                    PrimarySeriesAppearance.YAxis, value => PrimarySeriesAppearance.YAxis = value);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "analytics-form-row");
            AddTextSetting(builder, 34, Text("First column heading", "عنوان العمود الأول"), _categoryColumnName, value => _categoryColumnName = value);
            // The second heading applies only when a value field supplies that column, so it is
            // shown only then.
            if (!string.IsNullOrWhiteSpace(_valueFieldKey))
                AddTextSetting(builder, 35, Text("Next column heading", "عنوان العمود التالي"), _valueColumnName, value => _valueColumnName = value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Gauge minimum and maximum are stored on _presentation. The help paragraph explains that they
    /// bound the scale, not the value; for example, 4 on 0–10 sits at 40 % and still displays as 4.
    /// </summary>
    private void RenderGaugeScale(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-series-card");
        AddTextElement(builder, 2, "h3", Text("Gauge scale", "مقياس المقارنة"));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "analytics-form-row");
        AddGaugeLimit(builder, 5, "analytics-gauge-minimum", Text("Gauge minimum", "الحد الأدنى للمقياس"),
            _presentation.GaugeMinimum, value => _presentation.GaugeMinimum = value, false);
        AddGaugeLimit(builder, 6, "analytics-gauge-maximum", Text("Gauge maximum", "الحد الأقصى للمقياس"),
            _presentation.GaugeMaximum, value => _presentation.GaugeMaximum = value, true);
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "id", "analytics-gauge-scale-help");
        builder.AddAttribute(9, "class", "analytics-config-help");
        builder.AddContent(10, Text("Set the upper limit you want to compare against, not the current result. Minimum defaults to zero. For example, 4 on a 0–10 scale is 40% of the range; the displayed value stays 4.", "حدد الحد الأعلى الذي تريد المقارنة به، وليس النتيجة الحالية. الحد الأدنى الافتراضي صفر. مثلاً، القيمة 4 على مقياس 0–10 تقع عند 40٪ من النطاق، وتبقى القيمة المعروضة 4."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Numeric input for a nullable gauge limit. The value is formatted and parsed with
    /// InvariantCulture, matching the dot separator that number inputs use, so 2.5 round-trips the
    /// same under any UI culture. Clearing the field binds null.
    /// </summary>
    private void AddGaugeLimit(RenderTreeBuilder builder, int sequence, string id, string label, double? value, Action<double?> set, bool isMaximum)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", id);
        AddTextElement(builder, 2, "span", label);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "type", "number");
        builder.AddAttribute(6, "step", "any");
        builder.AddAttribute(7, "class", "analytics-input");
        // The maximum gets required and an aria-describedby that points at the help paragraph; the
        // minimum shows 0 as its placeholder. The two branches use different sequence numbers, so
        // the renderer never matches one branch's attribute against the other's.
        if (isMaximum)
        {
            builder.AddAttribute(8, "required");
            builder.AddAttribute(9, "aria-describedby", "analytics-gauge-scale-help");
        }
        else
        {
            builder.AddAttribute(10, "placeholder", "0");
        }
        builder.AddAttribute(11, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The block shows when more series can be added or some already exist. Series beyond the limit
    /// therefore stay visible and removable even when CanAddSeries is false, and only the Add
    /// button depends on CanAddSeries.
    /// </summary>
    private void RenderAdditionalSeries(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        if (CanAddSeries || _additionalMeasures.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "analytics-inline-heading analytics-series-heading");
            builder.OpenElement(2, "div");
            AddTextElement(builder, 3, "h3", AdditionalSeriesLabel);
            builder.CloseElement();
            if (CanAddSeries)
            {
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "type", "button");
                builder.AddAttribute(6, "class", "analytics-secondary-button");
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMeasure));
                builder.AddContent(8, "+ ");
                builder.AddContent(9, Text("Add series", "أضف سلسلة"));
                builder.CloseElement();
            }
            builder.CloseElement();
            // Every measure renders under the same sequence. RenderMeasure keys each card by its
            // MeasureEditor.
            foreach (var measure in _additionalMeasures)
                RenderMeasure(builder, 10, measure);
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// One extra series card: name, field, calculation, filters and, except for Bullet charts,
    /// appearance. SetKey(measure) ties the card to its MeasureEditor instance. Removing a series
    /// from the middle then drops exactly that card, instead of shifting input state between cards.
    /// </summary>
    private void RenderMeasure(RenderTreeBuilder builder, int sequence, MeasureEditor measure)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-series-card");
        builder.SetKey(measure);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "analytics-inline-heading");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "analytics-series-name");
        AddTextElement(builder, 6, "span", Text("Series name", "اسم السلسلة"), "analytics-label");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "analytics-input");
        builder.AddAttribute(9, "aria-label", Text("Series name", "اسم السلسلة"));
        builder.AddAttribute(10, "placeholder", Text("Series name", "اسم السلسلة"));
        builder.AddAttribute(11, "value", BindConverter.FormatValue(measure.Name));
        // The series name binds on every keystroke.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => measure.Name = value, measure.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        AddRemoveButton(builder, 13, Text("Remove series", "حذف السلسلة"), () => _additionalMeasures.Remove(measure));
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "analytics-series-row");
        builder.OpenElement(16, "label");
        AddTextElement(builder, 17, "span", Text("Calculate", "الحساب"), "analytics-label");
        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "class", "analytics-select");
        builder.AddAttribute(20, "aria-label", Text("Series field", "حقل السلسلة"));
        builder.AddAttribute(21, "value", BindConverter.FormatValue(measure.FieldKey));
        // The new field is stored first, then this measure's calculation is normalized. The
        // allowed calculations depend on the field, as AllowedCalculationsFor(measure.FieldKey)
        // below shows.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this,
            value => { measure.FieldKey = value; NormalizeCalculation(measure); }, measure.FieldKey));
        builder.SetUpdatesAttributeName("value");
        // The empty key is offered as "Number of rows", ahead of the field list.
        AddOption(builder, 23, string.Empty, Text("Number of rows", "عدد الصفوف"));
        AddFieldOptions(builder, 24);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(25, "label");
        AddTextElement(builder, 26, "span", Text("How to calculate", "طريقة الحساب"), "analytics-label");
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "class", "analytics-select");
        builder.AddAttribute(29, "aria-label", Text("Series calculation", "حساب السلسلة"));
        builder.AddAttribute(30, "value", BindConverter.FormatValue(measure.Calculation));
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value => measure.Calculation = value, measure.Calculation));
        builder.SetUpdatesAttributeName("value");
        AddCalculationOptions(builder, 32, AllowedCalculationsFor(measure.FieldKey), measure.Calculation);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(33, SeriesFilterEditor(measure.Filters));
        // Bullet charts get no per-series appearance panel.
        if (InputFamily != ChartInputFamily.Bullet)
        {
            builder.OpenElement(34, "details");
            builder.AddAttribute(35, "class", "analytics-series-style");
            AddTextElement(builder, 36, "summary", Text("Series appearance", "مظهر السلسلة"));
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "analytics-series-row");
            // Same visibility rule as the primary series: the kind allows types, or a Cartesian
            // series already has a non-default type.
            if (CanChooseSeriesType || InputFamily == ChartInputFamily.Cartesian && measure.SeriesType != default)
                AddSeriesTypeSelect(builder, 39, Text("Chart type", "نوع الرسم"), Text("Series chart type", "نوع رسم السلسلة"),
                    measure.SeriesType, value => measure.SeriesType = value);
            // An axis choice is offered only when the kind supports a secondary axis.
            if (HasSecondaryAxis)
                AddAxisSelect(builder, 40, Text("Axis", "المحور"), Text("Series axis", "محور السلسلة"),
                    measure.YAxis, value => measure.YAxis = value);
            builder.OpenElement(41, "label");
            AddTextElement(builder, 42, "span", Text("Color", "اللون"), "analytics-label");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "color");
            builder.AddAttribute(45, "class", "analytics-color-input");
            builder.AddAttribute(46, "aria-label", Text("Series color", "لون السلسلة"));
            builder.AddAttribute(47, "value", BindConverter.FormatValue(measure.Color));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => measure.Color = value, measure.Color));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Tables reuse _additionalMeasures as extra columns: each entry needs a field and may have a
    /// heading. Add column calls the same AddMeasure as Add series. Here the button is not gated by
    /// CanAddSeries.
    /// </summary>
    private void RenderTableColumns(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-inline-heading");
        AddTextElement(builder, 2, "h3", Text("Additional columns", "أعمدة إضافية"));
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "analytics-secondary-button");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMeasure));
        builder.AddContent(7, "+ ");
        builder.AddContent(8, Text("Add column", "أضف عموداً"));
        builder.CloseElement();
        builder.CloseElement();
        foreach (var column in _additionalMeasures)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "analytics-series-card");
            // Keyed by the measure object, so removing a column drops that exact card.
            builder.SetKey(column);
            builder.OpenElement(11, "label");
            AddTextElement(builder, 12, "span", Text("Column field", "حقل العمود"));
            builder.OpenElement(13, "select");
            builder.AddAttribute(14, "class", "analytics-select");
            builder.AddAttribute(15, "aria-label", Text("Column field", "حقل العمود"));
            builder.AddAttribute(16, "value", BindConverter.FormatValue(column.FieldKey));
            // A column's field is bound directly. No calculation step follows, unlike the series
            // editor.
            builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, value => column.FieldKey = value, column.FieldKey));
            builder.SetUpdatesAttributeName("value");
            AddOption(builder, 18, string.Empty, Text("Choose a field", "اختر حقلاً"));
            AddFieldOptions(builder, 19);
            builder.CloseElement();
            builder.CloseElement();
            AddTextSetting(builder, 20, Text("Column heading", "عنوان العمود"), column.Name, value => column.Name = value);
            AddRemoveButton(builder, 21, Text("Remove column", "حذف العمود"), () => _additionalMeasures.Remove(column));
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Appearance tab. Tables only get a note pointing to where their settings live. Graphical
    /// kinds get general options, and non-table kinds get axis or value formatting. Donut sizing or
    /// reference lines appear for kinds with axes, a donut size or a gauge.
    /// </summary>
    private void RenderAppearanceSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", "analytics-panel-appearance");
        builder.AddAttribute(2, "role", "tabpanel");
        builder.AddAttribute(3, "aria-labelledby", "analytics-tab-appearance");
        builder.AddAttribute(4, "hidden", _activeSection != "appearance");
        if (IsTableKind(_chartKind))
            AddHelpText(builder, 5, Text("Configure displayed columns and headings in Chart, and sorting and row limits in Data. Tables do not use axes, legends or animation.", "اضبط الأعمدة والعناوين في الرسم، والترتيب وحد الصفوف في البيانات. لا تستخدم الجداول محاور أو وسائل إيضاح أو حركة."));
        if (IsGraphical)
            RenderAppearanceOptions(builder, 6);
        if (!IsTableKind(_chartKind))
            RenderAxisOptions(builder, 7);
        if (HasAxes || HasDonutSize || InputFamily == ChartInputFamily.Gauge)
            RenderReferenceLines(builder, 8);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Open by default. The subtitle is hidden for sparklines. The palette is free text of
    /// comma-separated colors, as the placeholder shows. Legend position and the legend toggle
    /// appear only when HasLegend is true.
    /// </summary>
    private void RenderAppearanceOptions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "analytics-config-panel");
        builder.AddAttribute(2, "open");
        AddTextElement(builder, 3, "summary", Text("Appearance", "المظهر"));
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "analytics-config-body");
        if (InputFamily != ChartInputFamily.Sparkline)
            AddTextSetting(builder, 6, Text("Subtitle", "العنوان الفرعي"), _presentation.Subtitle, value => _presentation.Subtitle = value);
        AddTextSetting(builder, 7, Text("Color palette", "لوحة الألوان"), _paletteText, value => _paletteText = value, "#1984c5, #22a7f0");
        AddTextSetting(builder, 8, Text("Background", "الخلفية"), _presentation.BackgroundColor, value => _presentation.BackgroundColor = value, "transparent or #ffffff");
        if (HasLegend)
            AddEnumSetting(builder, 9, Text("Legend position", "موضع وسيلة الإيضاح"), _presentation.LegendPosition,
                value => _presentation.LegendPosition = value, LegendPositions, LegendPositionName);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "analytics-check-grid");
        if (HasLegend)
            AddCheckSetting(builder, 12, Text("Legend", "وسيلة الإيضاح"), _presentation.ShowLegend, value => _presentation.ShowLegend = value);
        // Data labels are hidden for gauges and for the Sankey, DependencyWheel and ArcDiagram
        // kinds.
        if (InputFamily != ChartInputFamily.Gauge
            && _chartKind is not (AnalyticsChartKind.Sankey or AnalyticsChartKind.DependencyWheel or AnalyticsChartKind.ArcDiagram))
            AddCheckSetting(builder, 13, Text("Data labels", "تسميات البيانات"), _presentation.ShowDataLabels, value => _presentation.ShowDataLabels = value);
        AddCheckSetting(builder, 14, Text("Tooltips", "تلميحات"), _presentation.ShowTooltip, value => _presentation.ShowTooltip = value);
        // The export menu option is hidden for sparklines and bullets. Tooltips and animation are
        // offered to every graphical kind.
        if (InputFamily is not (ChartInputFamily.Sparkline or ChartInputFamily.Bullet))
            AddCheckSetting(builder, 15, Text("Export menu", "قائمة التصدير"), _presentation.ShowExport, value => _presentation.ShowExport = value);
        if (HasAreaFill)
            AddCheckSetting(builder, 16, Text("Stronger area fill", "تعبئة مساحة أقوى"), _presentation.UseGradient, value => _presentation.UseGradient = value);
        AddCheckSetting(builder, 17, Text("Animation", "الحركة"), _presentation.Animate, value => _presentation.Animate = value);
        if (HasLineSettings)
            AddCheckSetting(builder, 18, Text("Point markers", "علامات النقاط"), _presentation.ShowMarkers, value => _presentation.ShowMarkers = value);
        if (InputFamily == ChartInputFamily.Cartesian)
            AddCheckSetting(builder, 19, Text("Compact layout", "تخطيط مضغوط"), _presentation.Compact, value => _presentation.Compact = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The summary reads "Axes and values" when the kind has axes, otherwise "Value formatting".
    /// Prefix, suffix and decimal places always appear; each axis block appears only when its
    /// capability flag is set.
    /// </summary>
    private void RenderAxisOptions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "analytics-config-panel");
        AddTextElement(builder, 2, "summary", HasAxes ? Text("Axes and values", "المحاور والقيم") : Text("Value formatting", "تنسيق القيم"));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "analytics-config-body");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "analytics-form-row");
        // The category axis title and format need HasCategoryAxis. The horizontal scale also needs
        // HasCategoryScale and is reachable only inside this block, that is, for kinds with a
        // category axis or sparklines.
        if (HasCategoryAxis || InputFamily == ChartInputFamily.Sparkline)
        {
            if (HasCategoryAxis)
            {
                AddTextSetting(builder, 7, Text("Horizontal axis title", "عنوان المحور الأفقي"), _presentation.XAxis.Title, value => _presentation.XAxis.Title = value);
                AddTextSetting(builder, 8, Text("Category label format", "تنسيق تسميات الفئات"), _presentation.XAxis.LabelFormat, value => _presentation.XAxis.LabelFormat = value, "{value}");
            }
            if (HasCategoryScale)
                AddEnumSetting(builder, 9, Text("Horizontal scale", "مقياس المحور الأفقي"), _presentation.XAxis.Scale,
                    value => _presentation.XAxis.Scale = value, CategoryScales, AxisScaleName);
        }
        if (HasAxes)
        {
            AddTextSetting(builder, 10, Text("Primary axis title", "عنوان المحور الأساسي"), _presentation.YAxis.Title, value => _presentation.YAxis.Title = value);
            // For Waterfall the trailing true disables the primary scale select, so the stored
            // scale cannot be changed for that kind.
            AddEnumSetting(builder, 11, Text("Primary scale", "مقياس المحور الأساسي"), _presentation.YAxis.Scale,
                value => _presentation.YAxis.Scale = value, ValueScales, AxisScaleName, _chartKind == AnalyticsChartKind.Waterfall);
            AddTextSetting(builder, 12, Text("Primary label format", "تنسيق تسميات المحور الأساسي"), _presentation.YAxis.LabelFormat, value => _presentation.YAxis.LabelFormat = value, "{value:,.0f}");
            AddNumberSetting(builder, 13, Text("Primary minimum", "الحد الأدنى الأساسي"), _presentation.YAxis.Minimum, value => _presentation.YAxis.Minimum = value);
            AddNumberSetting(builder, 14, Text("Primary maximum", "الحد الأقصى الأساسي"), _presentation.YAxis.Maximum, value => _presentation.YAxis.Maximum = value);
        }
        if (HasSecondaryAxis)
        {
            AddTextSetting(builder, 15, Text("Secondary axis title", "عنوان المحور الثانوي"), _presentation.SecondaryYAxis.Title, value => _presentation.SecondaryYAxis.Title = value);
            AddEnumSetting(builder, 16, Text("Secondary scale", "مقياس المحور الثانوي"), _presentation.SecondaryYAxis.Scale,
                value => _presentation.SecondaryYAxis.Scale = value, ValueScales, AxisScaleName);
            AddTextSetting(builder, 17, Text("Secondary label format", "تنسيق تسميات المحور الثانوي"), _presentation.SecondaryYAxis.LabelFormat, value => _presentation.SecondaryYAxis.LabelFormat = value, "{value:,.0f}");
            AddNumberSetting(builder, 18, Text("Secondary minimum", "الحد الأدنى الثانوي"), _presentation.SecondaryYAxis.Minimum, value => _presentation.SecondaryYAxis.Minimum = value);
            AddNumberSetting(builder, 19, Text("Secondary maximum", "الحد الأقصى الثانوي"), _presentation.SecondaryYAxis.Maximum, value => _presentation.SecondaryYAxis.Maximum = value);
        }
        // Force charts drop the default stacking mode from the list; every other kind gets all
        // modes.
        if (HasStacking)
            AddEnumSetting(builder, 20, Text("Stacking", "التكديس"), _presentation.Stacking,
                value => _presentation.Stacking = value,
                StackingModes.Where(mode => _chartKind != AnalyticsChartKind.Force || mode != default),
                StackingName);
        AddTextSetting(builder, 21, Text("Value prefix", "بادئة القيمة"), _presentation.ValuePrefix, value => _presentation.ValuePrefix = value);
        AddTextSetting(builder, 22, Text("Value suffix", "لاحقة القيمة"), _presentation.ValueSuffix, value => _presentation.ValueSuffix = value);
        // Decimal places accept 0–8 through min and max. Line width, 1–8, appears only for kinds
        // with line settings.
        AddIntSetting(builder, 23, Text("Decimal places", "المنازل العشرية"), _presentation.DecimalPlaces, value => _presentation.DecimalPlaces = value, 0, 8);
        if (HasLineSettings)
            AddIntSetting(builder, 24, Text("Line width", "عرض الخط"), _presentation.LineWidth, value => _presentation.LineWidth = value, 1, 8);
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "analytics-check-grid");
        if (HasCategoryAxis)
            AddCheckSetting(builder, 27, Text("Reverse horizontal axis", "عكس المحور الأفقي"), _presentation.XAxis.Reversed, value => _presentation.XAxis.Reversed = value);
        if (HasAxes)
        {
            AddCheckSetting(builder, 28, Text("Reverse primary axis", "عكس المحور الأساسي"), _presentation.YAxis.Reversed, value => _presentation.YAxis.Reversed = value);
            AddCheckSetting(builder, 29, Text("Grid lines", "خطوط الشبكة"), _presentation.YAxis.ShowGridLines, value => _presentation.YAxis.ShowGridLines = value);
        }
        if (HasSecondaryAxis)
            AddCheckSetting(builder, 30, Text("Secondary axis on the opposite side", "المحور الثانوي على الجانب المقابل"), _presentation.SecondaryYAxis.Opposite, value => _presentation.SecondaryYAxis.Opposite = value);
        if (HasSharedTooltip)
            AddCheckSetting(builder, 31, Text("Shared tooltip", "تلميح مشترك"), _presentation.SharedTooltip, value => _presentation.SharedTooltip = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One panel with two uses: donut kinds get a hole-size setting, and kinds with axes or gauges
    /// get a list of reference lines. The summary says "Donut shape" whenever HasDonutSize is true,
    /// even if reference lines also show.
    /// </summary>
    private void RenderReferenceLines(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "analytics-config-panel");
        AddTextElement(builder, 2, "summary", HasDonutSize ? Text("Donut shape", "شكل الحلقة") : Text("Reference lines", "الخطوط المرجعية"));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "analytics-config-body");
        // The hole size is a percentage limited to 10–90 by the input's min and max.
        if (HasDonutSize)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "analytics-form-row");
            AddIntSetting(builder, 7, Text("Donut hole %", "فتحة الحلقة ٪"), _presentation.DonutInnerSize, value => _presentation.DonutInnerSize = value, 10, 90);
            builder.CloseElement();
        }
        if (HasAxes || InputFamily == ChartInputFamily.Gauge)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "analytics-inline-heading");
            builder.OpenElement(10, "div");
            AddTextElement(builder, 11, "h3", Text("Reference lines", "الخطوط المرجعية"));
            builder.CloseElement();
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "analytics-link-button");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddReferenceLine));
            builder.AddContent(16, "+ ");
            builder.AddContent(17, Text("Add line", "أضف خطاً"));
            builder.CloseElement();
            builder.CloseElement();
            // Reference lines are not keyed, so rows match lines by position. Each closure
            // captures its own line object, so edits go to the right entry.
            foreach (var line in _presentation.ReferenceLines)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "analytics-reference-row");
                builder.OpenElement(20, "input");
                builder.AddAttribute(21, "class", "analytics-input");
                builder.AddAttribute(22, "aria-label", Text("Reference line name", "اسم الخط المرجعي"));
                builder.AddAttribute(23, "value", BindConverter.FormatValue(line.Name));
                builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, value => line.Name = value, line.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(25, "input");
                builder.AddAttribute(26, "type", "number");
                builder.AddAttribute(27, "class", "analytics-input");
                builder.AddAttribute(28, "aria-label", Text("Reference line value", "قيمة الخط المرجعي"));
                builder.AddAttribute(29, "value", BindConverter.FormatValue(line.Value, CultureInfo.InvariantCulture));
                // Parsed with InvariantCulture like the other number inputs, so the dot decimal
                // separator works under any UI culture.
                builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => line.Value = value, line.Value, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(31, "select");
                builder.AddAttribute(32, "class", "analytics-select");
                builder.AddAttribute(33, "aria-label", Text("Reference line axis", "محور الخط المرجعي"));
                builder.AddAttribute(34, "value", BindConverter.FormatValue(line.YAxis));
                // YAxis is an int bound through option values "0" and "1". The Secondary option
                // appears only when the kind has a secondary axis.
                builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => line.YAxis = value, line.YAxis));
                builder.SetUpdatesAttributeName("value");
                AddOption(builder, 36, "0", Text("Primary", "أساسي"));
                if (HasSecondaryAxis)
                    AddOption(builder, 37, "1", Text("Secondary", "ثانوي"));
                builder.CloseElement();
                builder.OpenElement(38, "input");
                builder.AddAttribute(39, "type", "color");
                builder.AddAttribute(40, "class", "analytics-color-input");
                builder.AddAttribute(41, "aria-label", Text("Reference line color", "لون الخط المرجعي"));
                builder.AddAttribute(42, "value", BindConverter.FormatValue(line.Color));
                builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => line.Color = value, line.Color));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // Removes this line object from _presentation.ReferenceLines by reference.
                AddRemoveButton(builder, 44, Text("Remove reference line", "حذف الخط المرجعي"), () => _presentation.ReferenceLines.Remove(line));
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Configures what a click on a point does. Without point actions only a help note shows. If a
    /// drill-down mode other than the default is stored, a button is added that resets it, so the
    /// stored mode can be cleared for a kind that cannot use it.
    /// </summary>
    private void RenderInteractionsSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", "analytics-panel-interactions");
        builder.AddAttribute(2, "role", "tabpanel");
        builder.AddAttribute(3, "aria-labelledby", "analytics-tab-interactions");
        builder.AddAttribute(4, "hidden", _activeSection != "interactions");
        builder.OpenElement(5, "details");
        builder.AddAttribute(6, "class", "analytics-config-panel");
        builder.AddAttribute(7, "open");
        AddTextElement(builder, 8, "summary", Text("When someone selects a point", "عند اختيار نقطة في الرسم"));
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "analytics-config-body");
        if (!HasPointActions)
        {
            AddHelpText(builder, 11, Text("This chart has no selectable category for drill-down. Use a category chart to filter a dashboard, drill through levels or open another chart.", "لا يحتوي هذا الرسم فئة قابلة للاختيار للتعمق. استخدم رسماً بفئات لتصفية اللوحة أو الانتقال بين المستويات أو فتح رسم آخر."));
            if (_presentation.Drilldown.Mode != default)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                builder.AddAttribute(14, "class", "analytics-link-button");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _presentation.Drilldown.Mode = default));
                builder.AddContent(16, Text("Clear click action", "امسح إجراء النقر"));
                builder.CloseElement();
            }
        }
        // This block and the one above are opposites. Point selection comes first, plus
        // sonification for Cartesian charts, and then the click-action mode with its own settings.
        if (HasPointActions)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "analytics-check-grid");
            AddCheckSetting(builder, 19, Text("Point selection", "اختيار النقاط"), _presentation.EnablePointSelection, value => _presentation.EnablePointSelection = value);
            if (InputFamily == ChartInputFamily.Cartesian)
                AddCheckSetting(builder, 20, Text("Sonification", "تحويل الرسم إلى صوت"), _presentation.EnableSonification, value => _presentation.EnableSonification = value);
            builder.CloseElement();
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "analytics-drilldown-config");
            AddEnumSetting(builder, 23, Text("Click action", "إجراء النقر"), _presentation.Drilldown.Mode,
                value => _presentation.Drilldown.Mode = value, DrilldownModes, DrilldownModeName);
            // Each mode shows only the settings it needs. Filter needs none, so it gets
            // just an explanation.
            switch (_presentation.Drilldown.Mode)
            {
                case AnalyticsDrilldownMode.Filter:
                    AddHelpText(builder, 24, Text("Clicking a value filters every compatible chart on the current dashboard. No dashboard-filter setup is required.", "يؤدي النقر على قيمة إلى تصفية كل رسم متوافق في لوحة المعلومات الحالية دون إعداد إضافي."));
                    break;
                case AnalyticsDrilldownMode.Hierarchy:
                    RenderDrillLevels(builder, 25);
                    break;
                case AnalyticsDrilldownMode.ReplaceChart:
                    RenderReplacementChart(builder, 26);
                    break;
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the starting category, then one select per DrillLevelEditor with a remove button, then
    /// "Add next level". The level select has no empty option and lists only AvailableFields. Add
    /// is disabled when there are no fields.
    /// </summary>
    private void RenderDrillLevels(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-drill-levels");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "analytics-drill-level is-start");
        AddTextElement(builder, 4, "span", Text("Starts with", "يبدأ بـ"));
        AddTextElement(builder, 5, "strong", CurrentCategoryLabel);
        builder.CloseElement();
        // Levels are not keyed, so rows match by position. Each closure captures its own level
        // object, so a change or removal targets the right level.
        foreach (var level in _drillLevels)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "analytics-drill-level");
            builder.AddMarkupContent(8, "<span>→</span>");
            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "class", "analytics-select");
            builder.AddAttribute(11, "aria-label", Text("Next hierarchy level", "المستوى التالي في التسلسل"));
            builder.AddAttribute(12, "value", BindConverter.FormatValue(level.FieldKey));
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, value => level.FieldKey = value, level.FieldKey));
            builder.SetUpdatesAttributeName("value");
            AddFieldOptions(builder, 14);
            builder.CloseElement();
            AddRemoveButton(builder, 15, Text("Remove hierarchy level", "حذف مستوى التسلسل"), () => RemoveDrillLevel(level));
            builder.CloseElement();
        }
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "analytics-link-button");
        builder.AddAttribute(19, "disabled", AvailableFields.Count == 0);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDrillLevel));
        builder.AddContent(21, "+ ");
        builder.AddContent(22, Text("Add next level", "إضافة المستوى التالي"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// For ReplaceChart mode the user picks a saved chart other than the one being edited, then the
    /// field of that chart to filter. The field select stays disabled while _replacementFields is
    /// empty. The chart choice goes through ReplacementChartChangedAsync.
    /// </summary>
    private void RenderReplacementChart(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-form-row");
        builder.OpenElement(2, "label");
        AddTextElement(builder, 3, "span", Text("Open this chart", "افتح هذا الرسم"));
        builder.OpenElement(4, "select");
        builder.AddAttribute(5, "class", "analytics-select");
        builder.AddAttribute(6, "value", _presentation.Drilldown.ReplacementChartId?.ToString() ?? string.Empty);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ReplacementChartChangedAsync));
        AddOption(builder, 8, string.Empty, Text("Choose a saved chart", "اختر رسماً محفوظاً"));
        // Excludes the chart being edited. For a new chart _selectedChartId is null, so no chart
        // is excluded.
        foreach (var chart in _chartSummaries.Where(chart => chart.Id != _selectedChartId))
            AddOption(builder, 9, chart.Id, LocalizedName(chart.Name, chart.NameAr));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "label");
        AddTextElement(builder, 11, "span", Text("Filter its field", "قم بتصفية حقله"));
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "analytics-select");
        builder.AddAttribute(14, "disabled", _replacementFields.Count == 0);
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_replacementFieldKey));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => _replacementFieldKey = value, _replacementFieldKey));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 17, string.Empty, Text("Choose target field", "اختر الحقل المستهدف"));
        foreach (var field in _replacementFields)
            AddOption(builder, 18, field.Key, field.Label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows SectionHint and, on the data tab only, a button that moves to the chart tab.
    /// </summary>
    private void RenderEditorFooter(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-editor-footer");
        AddTextElement(builder, 2, "p", SectionHint);
        if (_activeSection == "data")
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "analytics-secondary-button");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeSection = "chart"));
            builder.AddContent(7, Text("Next: choose a chart", "التالي: اختيار الرسم"));
            builder.AddContent(8, " ");
            builder.AddMarkupContent(9, "<span aria-hidden=\"true\">→</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Right-hand panel: title input, Preview and Save buttons, status and error text, and the
    /// preview card. The card shows a placeholder until a frame exists. After that it shows a
    /// heading with the result count, an optional Back button and notice, the AnalyticsChart, and a
    /// limit note when results were capped.
    /// </summary>
    private void RenderPreviewPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "analytics-preview-panel");
        builder.AddAttribute(2, "aria-label", Text("Chart preview", "معاينة الرسم"));
        // aria-busy tells assistive technology that the panel is updating while a query runs, a
        // chart loads or a save is in progress.
        builder.AddAttribute(3, "aria-busy", _runningQuery || _loadingChart || _savingChart ? "true" : "false");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "analytics-preview-actions");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "analytics-label");
        builder.AddAttribute(9, "for", "analytics-title");
        builder.AddContent(10, Text("Chart title", "عنوان الرسم"));
        builder.CloseElement();
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "id", "analytics-title");
        builder.AddAttribute(13, "class", "analytics-input");
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_chartTitle));
        builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, value => _chartTitle = value, _chartTitle));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "analytics-preview-toolbar");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "analytics-secondary-button");
        // Preview needs a starting table and is blocked while a query runs or a chart loads. Its
        // label becomes "Refresh preview" once a frame exists.
        builder.AddAttribute(21, "disabled", _runningQuery || _loadingChart || SourceTable is null);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunQueryAsync));
        if (_runningQuery)
        {
            builder.AddMarkupContent(23, "<span class=\"analytics-spinner is-small\" aria-hidden=\"true\"></span>");
            builder.AddContent(24, Text("Loading preview…", "جارٍ تحميل المعاينة…"));
        }
        else
        {
            builder.AddMarkupContent(25, "<span aria-hidden=\"true\">↻</span>");
            builder.AddContent(26, _frame is null ? Text("Preview chart", "معاينة الرسم") : Text("Refresh preview", "تحديث المعاينة"));
        }
        builder.CloseElement();
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "analytics-primary-button");
        // Save needs a previewed query and a non-blank title, and is blocked during any load,
        // query or save. The title binds on input, so the button enables as soon as text is typed.
        builder.AddAttribute(30, "disabled", _savingChart || _runningQuery || _loadingChart || _previewQuery is null || string.IsNullOrWhiteSpace(_chartTitle));
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveChartAsync));
        builder.AddContent(32, _savingChart
            ? Text("Saving…", "جارٍ الحفظ…")
            : _selectedChartId.HasValue
                ? Text("Save changes", "حفظ التعديلات")
                : Text("Save chart", "حفظ الرسم"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "p");
        builder.AddAttribute(34, "class", "analytics-preview-help");
        builder.AddAttribute(35, "role", "status");
        // The status line prefers the loading message, then the preview-first prompt while
        // _previewQuery is null, then a note about saving.
        builder.AddContent(36, _loadingChart
            ? Text("Opening saved chart…", "جارٍ فتح الرسم المحفوظ…")
            : _previewQuery is null
                ? Text("Preview once to check your data, then save your chart.", "عاين البيانات أولاً ثم احفظ الرسم.")
                : Text("Save checks your latest settings before saving. Preview changes at any time.", "يتحقق الحفظ من أحدث إعداداتك. يمكنك تحديث المعاينة في أي وقت."));
        builder.CloseElement();
        // Once a catalog exists, a non-blank _error shows only here, as an inline alert.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "analytics-alert is-inline");
            builder.AddAttribute(39, "role", "alert");
            builder.AddContent(40, _error);
            builder.CloseElement();
        }

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "analytics-preview-card");
        if (_frame is null)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "analytics-preview-empty");
            builder.AddMarkupContent(45, "<span>▥</span>");
            AddTextElement(builder, 46, "strong", Text("Your chart will appear here", "سيظهر الرسم هنا"));
            AddTextElement(builder, 47, "small", Text("Choose fields and select Preview.", "اختر الحقول ثم اضغط معاينة."));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "analytics-card-heading");
            builder.OpenElement(50, "div");
            AddTextElement(builder, 51, "h3", PreviewTitle);
            builder.OpenElement(52, "span");
            builder.AddContent(53, _frame.Rows.Count);
            builder.AddContent(54, " ");
            builder.AddContent(55, Text("results", "نتائج"));
            builder.CloseElement();
            builder.CloseElement();
            AddTextElement(builder, 56, "span", ChartName(PreviewKind), "analytics-preview-kind");
            builder.CloseElement();
            // Back appears while there is preview history and is disabled while a query runs.
            if (_previewHistory.Count > 0)
            {
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "type", "button");
                builder.AddAttribute(59, "class", "analytics-secondary-button");
                builder.AddAttribute(60, "disabled", _runningQuery);
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewBackAsync));
                builder.AddContent(62, Text("Back", "رجوع"));
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(_previewNotice))
            {
                builder.OpenElement(63, "p");
                builder.AddAttribute(64, "role", "status");
                builder.AddContent(65, _previewNotice);
                builder.CloseElement();
            }
            builder.OpenComponent<AnalyticsChart>(66);
            builder.AddComponentParameter(67, "Kind", PreviewKind);
            builder.AddComponentParameter(68, "Frame", _frame);
            builder.AddComponentParameter(69, "Title", PreviewTitle);
            builder.AddComponentParameter(70, "Presentation", PreviewPresentation);
            // When _previewState is set, its Query is passed; otherwise the chart gets the last
            // previewed query.
            builder.AddComponentParameter(71, "Query", _previewState?.Query ?? _previewQuery);
            // Point clicks in the preview go to OnPreviewPointSelectedAsync.
            builder.AddComponentParameter(72, "PointSelected", EventCallback.Factory.Create<AnalyticsChartPointSelection>(this, OnPreviewPointSelectedAsync));
            builder.CloseComponent();
            // When the frame reports a cap, the note repeats the row count, for example "Showing
            // the first 500 results."
            if (_frame.WasLimited)
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "analytics-limit-note");
                builder.AddContent(75, Text($"Showing the first {_frame.Rows.Count} results.", $"يتم عرض أول {_frame.Rows.Count} نتيجة."));
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes one element with optional class and any content object, inside its own region, so
    /// callers pass a single sequence number. A null cssClass leaves out the class attribute
    /// altogether instead of rendering an empty one.
    /// </summary>
    private static void AddTextElement(RenderTreeBuilder builder, int sequence, string tag, object? content, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, tag);
        if (cssClass is not null)
            builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A numbered step heading: a badge with the step text, then a title and description inside one
    /// block.
    /// </summary>
    private static void AddStepTitle(RenderTreeBuilder builder, int sequence, string step, string title, string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "analytics-step-title");
        AddTextElement(builder, 2, "span", step);
        builder.OpenElement(3, "div");
        AddTextElement(builder, 4, "h2", title);
        AddTextElement(builder, 5, "p", description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A help paragraph. The optional role, such as status or alert, makes assistive technology
    /// announce the text when it appears.
    /// </summary>
    private static void AddHelpText(RenderTreeBuilder builder, int sequence, string text, string? role = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "analytics-config-help");
        if (role is not null)
            builder.AddAttribute(2, "role", role);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// value is an object, so enums, Guids and strings can all serve as option values. Each option
    /// sits in its own region, so callers may reuse one sequence inside loops.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, object value, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists AvailableFields as key/label options with no empty entry. Callers that need a
    /// placeholder add one before calling this.
    /// </summary>
    private void AddFieldOptions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        foreach (var field in AvailableFields)
            AddOption(builder, 0, field.Key, field.Label);
        builder.CloseRegion();
    }

    /// <summary>
    /// When the current calculation is not allowed, a disabled option carrying it is rendered first
    /// with the text "Choose a calculation". For example, with Sum current and only Count allowed,
    /// the select shows that prompt rather than Count, and Sum stays stored until the user picks.
    /// allowed is enumerated twice.
    /// </summary>
    private void AddCalculationOptions(RenderTreeBuilder builder, int sequence, IEnumerable<AnalyticsCalculation> allowed, AnalyticsCalculation current)
    {
        builder.OpenRegion(sequence);
        if (!allowed.Contains(current))
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", current);
            builder.AddAttribute(2, "disabled");
            builder.AddContent(3, Text("Choose a calculation", "اختر حساباً"));
            builder.CloseElement();
        }
        foreach (var calculation in allowed)
            AddOption(builder, 4, calculation, CalculationName(calculation));
        builder.CloseRegion();
    }

    /// <summary>
    /// A labelled select over AvailableFields with an empty first option showing emptyText. The id
    /// links the label's for attribute to the select, and changes pass through CreateBinder to set.
    /// </summary>
    private void AddFieldSelect(RenderTreeBuilder builder, int sequence, string id, string label, string? value, Action<string?> set, string emptyText)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "label");
        builder.AddAttribute(2, "class", "analytics-label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "id", id);
        builder.AddAttribute(7, "class", "analytics-select");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 10, string.Empty, emptyText);
        AddFieldOptions(builder, 11);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Unlike the binder-based selects, this one sets value once and hands the raw string, or null,
    /// to a handler. Callers can then route each change through their own method instead of a plain
    /// field write.
    /// </summary>
    private void AddChangeSelect(RenderTreeBuilder builder, int sequence, string ariaLabel, string value, Action<string?> changed, IEnumerable<(string Value, string Label)> options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "analytics-select");
        builder.AddAttribute(2, "aria-label", ariaLabel);
        builder.AddAttribute(3, "value", value);
        builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => changed(e.Value?.ToString())));
        foreach (var option in options)
            AddOption(builder, 5, option.Value, option.Label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists every SeriesTypes entry by SeriesTypeName. aria-label is optional; the primary series
    /// passes null and relies on the visible label.
    /// </summary>
    private void AddSeriesTypeSelect(RenderTreeBuilder builder, int sequence, string label, string? ariaLabel, AnalyticsSeriesType value, Action<AnalyticsSeriesType> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        AddTextElement(builder, 1, "span", label, "analytics-label");
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "class", "analytics-select");
        if (ariaLabel is not null)
            builder.AddAttribute(4, "aria-label", ariaLabel);
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        foreach (var seriesType in SeriesTypes)
            AddOption(builder, 7, seriesType, SeriesTypeName(seriesType));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Axis index 0 is primary and 1 is secondary, bound as strings through the option values.
    /// </summary>
    private void AddAxisSelect(RenderTreeBuilder builder, int sequence, string label, string? ariaLabel, int value, Action<int> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        AddTextElement(builder, 1, "span", label, "analytics-label");
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "class", "analytics-select");
        if (ariaLabel is not null)
            builder.AddAttribute(4, "aria-label", ariaLabel);
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 7, "0", Text("Primary axis", "المحور الأساسي"));
        AddOption(builder, 8, "1", Text("Secondary axis", "المحور الثانوي"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Generic select for any enum. The binder converts the chosen option string back to TValue.
    /// Blazor omits disabled when it is false.
    /// </summary>
    private void AddEnumSetting<TValue>(RenderTreeBuilder builder, int sequence, string label, TValue value, Action<TValue> set, IEnumerable<TValue> options, Func<TValue, string> name, bool disabled = false)
        where TValue : struct, Enum
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        AddTextElement(builder, 1, "span", label);
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "class", "analytics-select");
        builder.AddAttribute(4, "disabled", disabled);
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        foreach (var option in options)
            AddOption(builder, 7, option, name(option));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Text setting that commits on change, after blur or Enter, rather than per keystroke. The
    /// placeholder attribute is written only when one is given.
    /// </summary>
    private void AddTextSetting(RenderTreeBuilder builder, int sequence, string label, string? value, Action<string?> set, string? placeholder = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        AddTextElement(builder, 1, "span", label);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "analytics-input");
        if (placeholder is not null)
            builder.AddAttribute(4, "placeholder", placeholder);
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Nullable number input parsed with InvariantCulture; clearing it binds null, which leaves
    /// that axis limit unset.
    /// </summary>
    private void AddNumberSetting(RenderTreeBuilder builder, int sequence, string label, double? value, Action<double?> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        AddTextElement(builder, 1, "span", label);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "number");
        builder.AddAttribute(4, "class", "analytics-input");
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The bounds are written with InvariantCulture, so min and max always use plain digits
    /// whatever the UI culture.
    /// </summary>
    private void AddIntSetting(RenderTreeBuilder builder, int sequence, string label, int value, Action<int> set, int minimum, int maximum)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        AddTextElement(builder, 1, "span", label);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "number");
        builder.AddAttribute(4, "min", minimum.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(5, "max", maximum.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(6, "class", "analytics-input");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Checkbox binding built by hand: the checked attribute plus
    /// SetUpdatesAttributeName("checked"), so the renderer knows the change event updates checked,
    /// not value.
    /// </summary>
    private void AddCheckSetting(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.OpenElement(1, "input");
        builder.AddAttribute(2, "type", "checkbox");
        builder.AddAttribute(3, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(5, " ");
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The Action is wrapped in an EventCallback on this component, so the component re-renders
    /// after the removal. aria-label gives the button an accessible name, because its visible text
    /// is only ×.
    /// </summary>
    private void AddRemoveButton(RenderTreeBuilder builder, int sequence, string ariaLabel, Action remove)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "analytics-icon-button");
        builder.AddAttribute(3, "aria-label", ariaLabel);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remove));
        builder.AddContent(5, "×");
        builder.CloseElement();
        builder.CloseRegion();
    }
}
