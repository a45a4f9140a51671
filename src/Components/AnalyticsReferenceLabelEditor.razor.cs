/*
 * Blazor code-behind for a form that sets how one column's raw values are shown as readable
 * labels: by joining to a lookup table, by a fixed list of values, or by a provider key. Choosing
 * a table clears the chosen field. Choosing a field loads that column's existing label setup into
 * the private form fields. If the column has no setup and exactly one catalog relationship starts
 * at it, the form is pre-filled from that relationship instead. Save and remove both run through
 * ExecuteAsync, which tracks the busy state, raises Changed on success and reports a message or an
 * error, in English or Arabic according to the current UI culture.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Blazor.Components;

public partial class AnalyticsReferenceLabelEditor
{
    [Inject] private IAnalyticsClient Client { get; set; } = null!;
    [Parameter, EditorRequired] public AnalyticsCatalog Catalog { get; set; } = null!;
    [Parameter, EditorRequired] public AnalyticsTable Table { get; set; } = null!;
    [Parameter] public EventCallback Changed { get; set; }

    private string _table = "";
    private string _editingTable = "";
    private string _column = "";
    private string _name = "";
    private string _lookup = "";
    private string _key = "";
    private string _label = "";
    private string _labelAr = "";
    private string _provider = "";
    private List<ScopeRow> _scope = [];
    private List<ValueRow> _values = [];
    private AnalyticsReferenceLabelKind _kind;
    private bool _busy;
    private string? _error;
    private string? _message;

    /// <summary>
    /// Falls back to the Table parameter when _editingTable matches no catalog table key.
    /// </summary>
    private AnalyticsTable FieldTable => Catalog.Tables.FirstOrDefault(t =>
        t.Id.Key == _editingTable) ?? Table;
    private AnalyticsColumn? SourceColumn => FieldTable.Columns.FirstOrDefault(c =>
        c.Name == _column);
    private AnalyticsTable? Lookup => Catalog.Tables.FirstOrDefault(t =>
        t.Id.Key == _lookup);

    private static bool Arabic => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";
    private static string Text(string en, string ar) => Arabic ? ar : en;

    protected override void OnParametersSet()
    {
        // State resets only when the Table key changes, so a re-render with the same table keeps
        // edits already in progress.
        if (_table == Table.Id.Key) return;
        _table = Table.Id.Key;
        _editingTable = Table.Id.Key;
        _column = "";
        _error = _message = null;
    }

    private void SelectEditingTable(ChangeEventArgs args)
    {
        _editingTable = args.Value?.ToString() ?? Table.Id.Key;
        _column = "";
        _error = _message = null;
    }

    private void SelectField(ChangeEventArgs args)
    {
        _column = args.Value?.ToString() ?? "";
        _error = _message = null;
        // Every form field is overwritten below, so values from a previously selected field never
        // carry over.
        var existing = SourceColumn?.ReferenceLabel;
        _kind = existing?.Kind ?? AnalyticsReferenceLabelKind.ReferenceTable;
        _name = existing?.DisplayName ?? "";
        _lookup = existing?.LookupTable?.Key ?? "";
        _key = existing?.KeyColumn ?? "";
        _label = existing?.LabelColumn ?? "";
        _labelAr = existing?.LabelColumnAr ?? "";
        _provider = existing?.ProviderKey ?? "";
        _scope = existing?.Scope.Select(s => new ScopeRow { Column = s.Column, Value = s.Value }).ToList() ?? [];
        _values = existing?.Values.Select(v => new ValueRow { Value = v.Value, Label = v.Label, LabelAr = v.LabelAr ?? "" }).ToList() ?? [];
        // The relationship suggestion applies only to columns that have no label setup yet.
        if (existing is not null) return;

        var relationships = Catalog.Relationships.Where(r =>
            r.FromTable == FieldTable.Id &&
            string.Equals(r.FromColumn, _column, StringComparison.OrdinalIgnoreCase)).ToList();
        // With zero relationships, or two or more, the lookup stays empty and none is guessed.
        if (relationships.Count == 1)
        {
            _lookup = relationships[0].ToTable.Key;
            SuggestLabelFields();
            // This is set after SuggestLabelFields, so the relationship's target column replaces
            // whatever key that method picked.
            _key = relationships[0].ToColumn;
        }
    }

    private void SelectLookup(ChangeEventArgs args)
    {
        _lookup = args.Value?.ToString() ?? "";
        // Existing scope rows belong to the previous lookup table, so they are dropped.
        _scope.Clear();
        SuggestLabelFields();
    }

    private void SuggestLabelFields()
    {
        // A key is chosen only when exactly one primary-key column has the source column's field
        // type; two such columns leave it empty.
        var key = Lookup?.Columns.Where(c => c.IsPrimaryKey &&
            c.FieldType == SourceColumn?.FieldType).ToList() ?? [];
        _key = key.Count == 1 ? key[0].Name : "";
        var labels = Lookup?.Columns.Where(c =>
            c.FieldType == AnalyticsFieldType.Text && c.DatabaseType != "uniqueidentifier").ToList() ?? [];
        // This takes the first matching Text column in column order, whether it is named
        // NameEnglish or Name, ignoring case.
        _label = labels.FirstOrDefault(c => c.Name.Equals("NameEnglish", StringComparison.OrdinalIgnoreCase)
            || c.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))?.Name ?? "";
        _labelAr = labels.FirstOrDefault(c => c.Name.Equals("NameArabic", StringComparison.OrdinalIgnoreCase))?.Name ?? "";
    }

    private Task SaveAsync() => ExecuteAsync(async () =>
    {
        // Only the fields that belong to the selected kind are sent; the others go as null or as
        // empty lists, so rows entered under another kind are discarded.
        await Client.SaveReferenceLabelAsync(new AnalyticsReferenceLabel
        {
            SourceTable = FieldTable.Id,
            SourceColumn = _column,
            Kind = _kind,
            DisplayName = Optional(_name),
            LookupTable = _kind == AnalyticsReferenceLabelKind.ReferenceTable ? Lookup?.Id : null,
            KeyColumn = _kind == AnalyticsReferenceLabelKind.ReferenceTable ? Optional(_key) : null,
            LabelColumn = _kind == AnalyticsReferenceLabelKind.ReferenceTable ? Optional(_label) : null,
            LabelColumnAr = _kind == AnalyticsReferenceLabelKind.ReferenceTable ? Optional(_labelAr) : null,
            Scope = _kind == AnalyticsReferenceLabelKind.ReferenceTable
                ? _scope.Select(s => new AnalyticsReferenceScope(s.Column, s.Value)).ToList()
                : [],
            Values = _kind == AnalyticsReferenceLabelKind.ValueList
                ? _values.Select(v => new AnalyticsReferenceValue(v.Value, v.Label, Optional(v.LabelAr))).ToList()
                : [],
            ProviderKey = _kind == AnalyticsReferenceLabelKind.Provider ? Optional(_provider) : null
        });
    });

    /// <summary>
    /// The label setup is removed by source table and column; the kind plays no part.
    /// </summary>
    private Task RemoveAsync() => ExecuteAsync(() => Client.DeleteReferenceLabelAsync(FieldTable.Id, _column));

    private async Task ExecuteAsync(Func<Task> action)
    {
        _busy = true;
        _error = _message = null;
        try
        {
            await action();
            // Changed is raised only after the action succeeds, and the success message is set
            // only after the parent's handler has finished.
            await Changed.InvokeAsync();
            _message = Text(
                "Field names updated. Charts and filters will use this setting.",
                "تم تحديث أسماء الحقل. تستخدم الرسوم والتصفية هذا الإعداد.");
        }
        catch (Exception exception) when (exception is AnalyticsClientException or NotSupportedException or HttpRequestException)
        {
            // Only these three exception types become a visible error; any other exception
            // propagates, although finally still clears _busy.
            _error = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed, so "  Name " becomes
    /// "Name".
    /// </summary>
    private static string? Optional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Mutable rows that the form can bind to; they are turned into immutable scope and value
    /// records only when saving.
    /// </summary>
    private sealed class ScopeRow
    {
        public string Column { get; set; } = "";
        public string Value { get; set; } = "";
    }

    private sealed class ValueRow
    {
        public string Value { get; set; } = "";
        public string Label { get; set; } = "";
        public string LabelAr { get; set; } = "";
    }
}
