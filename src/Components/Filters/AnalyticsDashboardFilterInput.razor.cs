/*
 * Backs a Blazor dashboard filter control that edits an AnalyticsDashboardFilterSelection and
 * reports each edit through SelectionChanged. Opening the dropdown runs a paged value search
 * through the SearchValues delegate, or builds a fixed Yes/No list for boolean fields. Results
 * accumulate in _options and _labels. Labels for selected values that are still unknown are
 * fetched through ResolveSelectedLabels whenever parameters are set. After an open render, a JS
 * module is imported and given a reference to this component so it can call CloseFromOutsideAsync.
 * A generation counter, bumped by CancelSearch, makes late search results be discarded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;
using System.Globalization;

namespace Cyrodor.Analytics.Blazor.Components.Filters;

public partial class AnalyticsDashboardFilterInput : ComponentBase, IAsyncDisposable
{
    private const string ModulePath = "./_content/Cyrodor.Analytics.Blazor/Components/Filters/AnalyticsDashboardFilterInput.razor.js";

    /// <summary>
    /// The "N" GUID format has no hyphens, so each instance gets a distinct id string.
    /// </summary>
    private readonly string _id = $"analytics-filter-{Guid.NewGuid():N}";
    private readonly List<AnalyticsFilterValueOption> _options = [];
    /// <summary>
    /// Maps each value to its display label, filled by both searches and label resolution, so
    /// selected values outside the current page still show names.
    /// </summary>
    private readonly Dictionary<string, string> _labels = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds values already sent to ResolveSelectedLabels, so a failed or empty lookup is not
    /// repeated on every parameter set; it is cleared only when the filter changes.
    /// </summary>
    private readonly HashSet<string> _attemptedLabels = new(StringComparer.Ordinal);
    private static readonly string[] DatePresets = ["today", "last7days", "last30days", "thismonth", "lastmonth", "thisyear"];

    private ElementReference _element;
    private ElementReference _trigger;
    private ElementReference _searchInput;
    private IJSObjectReference? _module;
    private DotNetObjectReference<AnalyticsDashboardFilterInput>? _reference;
    private CancellationTokenSource? _searchCancellation;
    private CancellationTokenSource? _labelCancellation;
    /// <summary>
    /// Starts as Guid.Empty, so the first OnParametersSet with a non-empty filter id runs the reset
    /// branch.
    /// </summary>
    private Guid _filterId;
    private string _search = string.Empty;
    private string? _error;
    private bool _open;
    private bool _loading;
    private bool _hasMore;
    private bool _focusSearch;
    private bool _watching;
    private bool _disposed;
    private int _skip;
    private int _generation;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter, EditorRequired] public AnalyticsDashboardFilter Filter { get; set; } = null!;
    [Parameter] public AnalyticsDashboardFilterSelection Selection { get; set; } = new();
    [Parameter] public bool ShowLabel { get; set; } = true;
    [Parameter] public EventCallback<AnalyticsDashboardFilterSelection> SelectionChanged { get; set; }
    [Parameter] public Func<string, int, CancellationToken, Task<AnalyticsFilterValuesPage>>? SearchValues { get; set; }
    [Parameter] public Func<List<string>, CancellationToken, Task<AnalyticsFilterValuesPage>>? ResolveSelectedLabels { get; set; }
    [Parameter] public bool UseReferenceLabels { get; set; }
    [Parameter] public bool Disabled { get; set; }

    private bool Arabic => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";
    private string Name => Arabic && !string.IsNullOrWhiteSpace(Filter.NameAr) ? Filter.NameAr : Filter.Name;
    private AnalyticsFilterControlKind Kind => AnalyticsDashboardFilterSelectionHelper.GetControlKind(Filter);
    private List<string> Selected => AnalyticsDashboardFilterSelectionHelper.SelectedValues(Selection);
    /// <summary>
    /// With no preset, any From or To value yields "custom", and neither yields an empty choice; an
    /// explicit preset is returned as is.
    /// </summary>
    private string DatePresetChoice => string.IsNullOrEmpty(Selection.DatePreset)
        ? (string.IsNullOrWhiteSpace(Selection.From) && string.IsNullOrWhiteSpace(Selection.To) ? string.Empty : "custom")
        : Selection.DatePreset;

    private string DateRangeCaption
    {
        get
        {
            // ResolveDateRange can throw ArgumentException for an unusable selection, and the
            // caption then falls back to empty text.
            try
            {
                var (from, to) = AnalyticsDashboardFilterSelectionHelper.ResolveDateRange(Selection);
                return $"{from?.ToString("d", CultureInfo.CurrentCulture)} – {to?.ToString("d", CultureInfo.CurrentCulture)}";
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
    }

    protected override void OnParametersSet()
    {
        // A different filter invalidates every cached option, label and pending lookup, because
        // values from the old field would show wrong names.
        if (_filterId != Filter.Id)
        {
            CancelSearch();
            _filterId = Filter.Id;
            _open = false;
            _search = string.Empty;
            _options.Clear();
            _labels.Clear();
            _attemptedLabels.Clear();
            // The label source is discarded here, so the next OnParametersSetAsync creates a fresh
            // one through ??=.
            _labelCancellation?.Cancel();
            _labelCancellation?.Dispose();
            _labelCancellation = null;
        }

        if (Disabled && _open)
        {
            _open = false;
            CancelSearch();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (Kind != AnalyticsFilterControlKind.ValueList ||
            ResolveSelectedLabels is null)
        {
            return;
        }

        // At most 100 values go per request; the rest stay unattempted and are requested on a
        // later parameter set.
        var unresolved = Selected
            .Where(value => !_labels.ContainsKey(value) && !_attemptedLabels.Contains(value))
            .Take(100)
            .ToList();
        if (unresolved.Count == 0) return;

        // Values are marked before the await, so an overlapping parameter set does not request the
        // same values again.
        foreach (var value in unresolved) _attemptedLabels.Add(value);
        var cancellation = _labelCancellation ??= new CancellationTokenSource();
        var filterId = Filter.Id;
        try
        {
            var page = await ResolveSelectedLabels(unresolved, cancellation.Token);
            // The filter may have changed or the component been disposed while awaiting, so such
            // results are dropped.
            if (_disposed || cancellation.IsCancellationRequested || filterId != Filter.Id) return;

            foreach (var option in page.Items)
            {
                _labels[option.Value] = option.Label;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!_disposed && filterId == Filter.Id && !cancellation.IsCancellationRequested)
            {
                _error = Text("Could not load selected names. Open the filter to retry.", "تعذر تحميل أسماء القيم المختارة. افتح التصفية للمحاولة مجدداً.");
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Once the dropdown is closed, the JS watcher is removed on the next render.
        if (!_open && _watching && _module is not null)
        {
            _watching = false;
            await _module.InvokeVoidAsync("unwatch", _element);
        }

        // JS wiring and focus happen only for a render that follows ToggleAsync opening the list.
        if (!_open || !_focusSearch || _disposed) return;
        _focusSearch = false;

        _module ??= await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
        // The import await can outlast a close or dispose, so the state is checked again before
        // watching.
        if (!_open || _disposed) return;

        _reference ??= DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync("watch", _element, _reference);
        _watching = true;
        if (_open && !_disposed) await _searchInput.FocusAsync();
    }

    private async Task ToggleAsync()
    {
        if (Disabled) return;
        if (_open) await CloseAsync();
        else
        {
            _open = true;
            _focusSearch = true;
            await SearchAsync(debounce: false);
        }
    }

    [JSInvokable]
    public Task CloseFromOutsideAsync() => InvokeAsync(CloseAsync);

    private async Task CloseAsync()
    {
        _open = false;
        CancelSearch();
        if (_module is not null) await _module.InvokeVoidAsync("unwatch", _element);
        _watching = false;
        StateHasChanged();
    }

    private async Task CloseAndFocusAsync()
    {
        await CloseAsync();
        await _trigger.FocusAsync();
    }

    private Task HandleKeyDown(KeyboardEventArgs args)
        => args.Key == "Escape" && _open ? CloseAndFocusAsync() : Task.CompletedTask;

    private Task SearchChangedAsync(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? string.Empty;
        return SearchAsync(true);
    }

    /// <summary>
    /// A retry keeps already-loaded pages when there are any and requests from the current _skip.
    /// Otherwise it restarts from the first page.
    /// </summary>
    private Task RetryAsync() => SearchAsync(false, _options.Count > 0);

    private Task LoadMoreAsync()
        => !_loading && _hasMore && !Disabled ? SearchAsync(false, true) : Task.CompletedTask;

    /// <summary>
    /// Cancels any previous search, then snapshots the generation and search text. A later
    /// CancelSearch makes this call's results stale.
    /// </summary>
    private async Task SearchAsync(bool debounce, bool append = false)
    {
        CancelSearch();
        var source = _searchCancellation = new CancellationTokenSource();
        var generation = _generation;
        var search = _search;
        if (!append)
        {
            _options.Clear();
            _skip = 0;
            _hasMore = false;
        }
        _error = null;
        _loading = true;

        try
        {
            // Typing waits 250 ms; the next keystroke cancels this delay through CancelSearch, so
            // only the last text is searched.
            if (debounce) await Task.Delay(250, source.Token);
            AnalyticsFilterValuesPage page;
            // For booleans the search matches either label or raw value; for example, in English
            // "ye" keeps Yes and "fa" keeps the "false" option.
            if (Filter.FieldType == AnalyticsFieldType.Boolean && !UseReferenceLabels)
            {
                page = new AnalyticsFilterValuesPage(new List<AnalyticsFilterValueOption>
                {
                    new("true", Text("Yes", "نعم")),
                    new("false", Text("No", "لا"))
                }.Where(option => option.Label.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                    || option.Value.Contains(search, StringComparison.OrdinalIgnoreCase))
                .ToList(), false);
            }
            else
            {
                if (SearchValues is null)
                {
                    throw new InvalidOperationException(Text("Value search is unavailable for this field.", "البحث عن القيم غير متاح لهذا الحقل."));
                }
                page = await SearchValues(search, _skip, source.Token);
            }

            // A newer search or cancel bumped _generation, so these results belong to an outdated
            // query.
            if (generation != _generation || _disposed || source.IsCancellationRequested) return;
            foreach (var option in page.Items)
            {
                _labels[option.Value] = option.Label;
                // Options are deduplicated by value, since appended pages can overlap.
                if (_options.All(existing => existing.Value != option.Value)) _options.Add(option);
            }
            // _skip is the offset for the next page; after pages of 50 and 30 items the next
            // request skips 80.
            _skip += page.Items.Count;
            // An empty page stops paging even if HasMore is set, which avoids repeated empty
            // loads.
            _hasMore = page.HasMore && page.Items.Count > 0;
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested) { }
        catch (Exception)
        {
            if (generation == _generation && !_disposed)
            {
                _error = Text("Could not load values. Try again.", "تعذر تحميل القيم. حاول مرة أخرى.");
            }
        }
        finally
        {
            // A stale call must not clear _loading, because it now belongs to the newer search;
            // CancelSearch already reset it.
            if (generation == _generation && !_disposed) _loading = false;
        }
    }

    private void CancelSearch()
    {
        // Bumping the generation makes any in-flight search ignore its results and skip its error
        // and loading updates.
        _generation++;
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = null;
        _loading = false;
    }

    private Task ToggleValueAsync(string value)
    {
        if (Disabled) return Task.CompletedTask;
        var selected = Selected;
        // Remove returns false when the value is absent, and the value is then added, so this
        // toggles membership.
        if (!selected.Remove(value)) selected.Add(value);
        // The new selection carries only the value list; every other field is null or false.
        return ChangeAsync(new AnalyticsDashboardFilterSelection(null, selected, null, null, null, false));
    }

    private Task ClearValuesAsync() => Disabled ? Task.CompletedTask : ChangeAsync(new AnalyticsDashboardFilterSelection());

    /// <summary>
    /// The from flag picks which bound changes. Date ranges mark the preset "custom", while other
    /// range kinds clear the preset.
    /// </summary>
    private Task BoundChangedAsync(bool from, string? value)
        => ChangeAsync(from
            ? Selection with { From = value, DatePreset = Kind == AnalyticsFilterControlKind.DateRange ? "custom" : null }
            : Selection with { To = value, DatePreset = Kind == AnalyticsFilterControlKind.DateRange ? "custom" : null });

    private Task DatePresetChangedAsync(ChangeEventArgs args)
        => ChangeAsync(new AnalyticsDashboardFilterSelection(DatePreset: args.Value?.ToString()));

    private async Task ChangeAsync(AnalyticsDashboardFilterSelection selection)
    {
        if (Disabled) return;
        // Selection is set locally before notifying, so the control shows the change even before
        // the parent passes it back.
        Selection = selection;
        await SelectionChanged.InvokeAsync(selection);
    }

    /// <summary>
    /// Labels come first from _labels, then Yes/No for boolean fields, then the raw value; empty
    /// text shows a placeholder.
    /// </summary>
    private string ValueLabel(string value) => _labels.TryGetValue(value, out var label)
        ? (string.IsNullOrEmpty(label) ? Text("(Empty text)", "(نص فارغ)") : label)
        : Filter.FieldType == AnalyticsFieldType.Boolean
            ? (value == "true" ? Text("Yes", "نعم") : Text("No", "لا"))
            : (string.IsNullOrEmpty(value) ? Text("(Empty text)", "(نص فارغ)") : value);

    private string Text(string english, string arabic) => Arabic ? arabic : english;

    /// <summary>
    /// Known English validation messages are translated; any other message gets a generic Arabic
    /// prompt.
    /// </summary>
    private string ValidationText(string message) => Arabic
        ? message switch
        {
            "Choose no more than 100 values." => "اختر 100 قيمة كحد أقصى.",
            "The start date must be on or before the end date." => "يجب ألا يكون تاريخ البداية بعد تاريخ النهاية.",
            "The minimum must not exceed the maximum." => "يجب ألا يتجاوز الحد الأدنى الحد الأقصى.",
            "Enter valid numeric bounds." => "أدخل حدوداً رقمية صحيحة.",
            _ => "تحقق من قيم التصفية المدخلة."
        }
        : message;

    public async ValueTask DisposeAsync()
    {
        // Setting the flag first makes pending awaits that finish later discard their results.
        _disposed = true;
        _labelCancellation?.Cancel();
        _labelCancellation?.Dispose();
        CancelSearch();
        if (_module is not null)
        {
            // A disconnected circuit makes JS calls throw JSDisconnectedException, which is
            // ignored during disposal.
            try { await _module.InvokeVoidAsync("unwatch", _element); await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { }
        }
        _reference?.Dispose();
    }

    /// <summary>
    /// Only a boolean true from the event enables the filter; any other value, including null,
    /// disables it.
    /// </summary>
    private Task EnabledChangedAsync(ChangeEventArgs args)
        => ChangeAsync(Selection with { Enabled = args.Value is true });
}
