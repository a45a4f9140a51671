/*
 * Turns what a viewer picked in one dashboard filter into checks, chip text and row conditions.
 * The control kind from GetControlKind decides how a selection is read. Date and number ranges use
 * From and To; other kinds use the value list, the enabled flag or the single value. Validate must
 * pass before Conditions is called, because Conditions resolves date ranges again and lets
 * ArgumentException escape on bad input. IsActive and the engine's Apply both keep that order.
 * Chip texts come in English or Arabic, but Validate messages are English only.
 */
using System.Globalization;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.DashboardFilters;

/// <summary>
/// Reads a viewer's selection for a dashboard filter: checks, texts and the row conditions it gives.
/// </summary>
public static class AnalyticsDashboardFilterSelectionHelper
{
    /// <summary>
    /// Null when the selection can be applied, otherwise the English message.
    /// </summary>
    public static string? Validate(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection)
    {
        // The list size is checked first and for every control kind, so even a range filter that
        // carries more than 100 values fails here.
        if (selection.Values?.Count > 100) return "Choose no more than 100 values.";
        var kind = GetControlKind(filter);
        if (kind == AnalyticsFilterControlKind.DateRange)
        {
            // The resolved range itself is discarded; only an exception matters, and its message
            // becomes the result.
            try { ResolveDateRange(selection); }
            catch (ArgumentException exception) { return exception.Message; }
        }
        else if (kind == AnalyticsFilterControlKind.NumberRange)
        {
            // A blank bound passes as null, so either end of a number range may be left open.
            if (!TryNumber(selection.From, out var from) || !TryNumber(selection.To, out var to))
                return "Enter valid numeric bounds.";
            // A comparison with a null bound is false, so From "5" with a blank To passes, while
            // From "9" and To "3" fails.
            if (from > to) return "The minimum must not exceed the maximum.";
        }
        return null;
    }

    /// <summary>
    /// Automatic resolves by field type: a value list for text, reference and yes/no fields, a
    /// date range for dates, a number range for numbers, a condition otherwise.
    /// </summary>
    public static AnalyticsFilterControlKind GetControlKind(AnalyticsDashboardFilter filter)
    {
        var kind = filter.ControlKind;
        // SearchableList is read exactly like a value list by every method below.
        if (kind == AnalyticsFilterControlKind.SearchableList) return AnalyticsFilterControlKind.ValueList;
        // Automatic and Auto both resolve from the field type; any other explicit kind is kept as
        // chosen.
        if (kind != AnalyticsFilterControlKind.Automatic && kind != AnalyticsFilterControlKind.Auto) return kind;
        return filter.FieldType switch
        {
            AnalyticsFieldType.Text or AnalyticsFieldType.Reference or AnalyticsFieldType.Boolean => AnalyticsFilterControlKind.ValueList,
            AnalyticsFieldType.Date or AnalyticsFieldType.DateTime => AnalyticsFilterControlKind.DateRange,
            AnalyticsFieldType.Number or AnalyticsFieldType.Integer or AnalyticsFieldType.Decimal => AnalyticsFilterControlKind.NumberRange,
            _ => AnalyticsFilterControlKind.SpecificCondition
        };
    }

    /// <summary>
    /// A placeholder field is passed because only the number of conditions matters. A valid
    /// selection that yields none, such as an empty list or a disabled valueless operator, counts
    /// as inactive.
    /// </summary>
    public static bool IsActive(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection)
        => Validate(filter, selection) is null && Conditions(filter, selection, new AnalyticsFieldRef("", "")).Count > 0;

    /// <summary>
    /// The text of an applied filter's chip.
    /// </summary>
    public static string Summary(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection, bool arabic)
    {
        var values = SelectedValues(selection);
        var kind = GetControlKind(filter);
        // A named preset wins over any From and To still in the selection; custom and blank
        // presets fall through to the bounds.
        if (kind == AnalyticsFilterControlKind.DateRange && selection.DatePreset is { Length: > 0 } preset && preset != "custom")
            return DatePresetName(preset, arabic);
        // Range shows the bounds as typed, not as parsed numbers or dates.
        if (kind == AnalyticsFilterControlKind.DateRange || kind == AnalyticsFilterControlKind.NumberRange)
            return Range(selection.From, selection.To);
        // Up to three values are listed by name; more show only a count, so five values under
        // NotIn read "Not 5 selected".
        if (values.Count > 0)
            return (Excludes(filter.Operator) ? (arabic ? "باستثناء " : "Not ") : "")
                + (values.Count <= 3 ? string.Join(", ", values) : arabic ? $"تم تحديد {values.Count}" : $"{values.Count} selected");
        // IsEmpty and IsNotEmpty show the operator name alone; other operators append the typed
        // value.
        return IsValueless(filter.Operator)
            ? ComparisonName(filter.Operator, arabic)
            : $"{ComparisonName(filter.Operator, arabic)} {selection.Value}";
    }

    /// <summary>
    /// Returns a new list, empty when no values were sent, so callers can change it without
    /// touching the selection.
    /// </summary>
    public static List<string> SelectedValues(AnalyticsDashboardFilterSelection selection) => [.. selection.Values ?? []];

    /// <summary>
    /// The dates a preset or custom range covers (either bound may be open).
    /// </summary>
    /// <exception cref="ArgumentException">Unknown preset, bad date, or start after end.</exception>
    public static (DateOnly? From, DateOnly? To) ResolveDateRange(AnalyticsDashboardFilterSelection selection)
    {
        // DateTime.Today is the local date of the machine running this code, so presets follow its
        // time zone.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // First day of the current month, the base for both month presets.
        var month = new DateOnly(today.Year, today.Month, 1);
        switch (selection.DatePreset)
        {
            case "today": return (today, today);
            // Presets include both ends: last7days is today and the six days before it, 7 days in
            // all, and last30days likewise covers 30.
            case "last7days": return (today.AddDays(-6), today);
            case "last30days": return (today.AddDays(-29), today);
            // One month on from the first, less a day, is the month's last day whatever its
            // length.
            case "thismonth": return (month, month.AddMonths(1).AddDays(-1));
            // Runs from the first of the previous month to the day before this month's first, so
            // in January it reaches back into December of the previous year.
            case "lastmonth": return (month.AddMonths(-1), month.AddDays(-1));
            case "thisyear": return (new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31));
            // A missing, blank or custom preset uses the typed From and To; any other text is
            // rejected.
            case null or "" or "custom": break;
            default: throw new ArgumentException("Choose a valid date range.");
        }
        var from = ParseDate(selection.From);
        var to = ParseDate(selection.To);
        // If either bound is missing, the comparison is false, so open-ended ranges are allowed.
        if (from > to) throw new ArgumentException("The start date must be on or before the end date.");
        return (from, to);
    }

    /// <summary>
    /// Unknown ids, custom among them, are shown as the id itself.
    /// </summary>
    public static string DatePresetName(string id, bool arabic) => id switch
    {
        "today" => arabic ? "اليوم" : "Today",
        "last7days" => arabic ? "آخر 7 أيام" : "Last 7 days",
        "last30days" => arabic ? "آخر 30 يوماً" : "Last 30 days",
        "thismonth" => arabic ? "هذا الشهر" : "This month",
        "lastmonth" => arabic ? "الشهر الماضي" : "Last month",
        "thisyear" => arabic ? "هذه السنة" : "This year",
        _ => id
    };

    /// <summary>
    /// Operators not listed fall back to the enum member name in both languages.
    /// </summary>
    public static string ComparisonName(AnalyticsFilterOperator op, bool arabic) => op switch
    {
        AnalyticsFilterOperator.Equals => arabic ? "يساوي" : "Equals",
        AnalyticsFilterOperator.NotEquals => arabic ? "لا يساوي" : "Does not equal",
        AnalyticsFilterOperator.Contains => arabic ? "يحتوي على" : "Contains",
        AnalyticsFilterOperator.DoesNotContain => arabic ? "لا يحتوي على" : "Does not contain",
        AnalyticsFilterOperator.StartsWith => arabic ? "يبدأ بـ" : "Starts with",
        AnalyticsFilterOperator.GreaterThan => arabic ? "أكبر من" : "Greater than",
        AnalyticsFilterOperator.GreaterThanOrEqualTo => arabic ? "على الأقل" : "At least",
        AnalyticsFilterOperator.LessThan => arabic ? "أقل من" : "Less than",
        AnalyticsFilterOperator.LessThanOrEqualTo => arabic ? "على الأكثر" : "At most",
        AnalyticsFilterOperator.In => arabic ? "أحد القيم" : "Is one of",
        AnalyticsFilterOperator.NotIn => arabic ? "ليس من القيم" : "Is not one of",
        AnalyticsFilterOperator.IsEmpty => arabic ? "فارغ" : "Is empty",
        AnalyticsFilterOperator.IsNotEmpty => arabic ? "غير فارغ" : "Is not empty",
        _ => op.ToString()
    };

    /// <summary>
    /// The row filters a selection gives on <paramref name="field"/>: a list as In/NotIn, ranges
    /// as bounds, a valueless operator only when enabled, else one value with the filter's operator.
    /// </summary>
    internal static List<AnalyticsFilter> Conditions(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection, AnalyticsFieldRef field)
    {
        var result = new List<AnalyticsFilter>();
        var kind = GetControlKind(filter);
        var values = SelectedValues(selection);
        // The control kind picks the branch, not the operator, so range kinds ignore Values, Value
        // and Enabled. For other kinds, a non-empty list wins and becomes NotIn when the operator
        // is NotIn or NotEquals, and In otherwise.
        if (kind == AnalyticsFilterControlKind.DateRange)
        {
            // Throws on a bad date or an unknown preset, which is why callers validate first.
            var (from, to) = ResolveDateRange(selection);
            // The end is exclusive on the next day, so times on the last day still count.
            if (from is { } start) result.Add(new(field, AnalyticsFilterOperator.GreaterThanOrEqualTo, IsoDate(start), null));
            if (to is { } end) result.Add(new(field, AnalyticsFilterOperator.LessThan, IsoDate(end.AddDays(1)), null));
        }
        else if (kind == AnalyticsFilterControlKind.NumberRange)
        {
            // Number bounds are passed as trimmed text, not as the parsed double; a blank side
            // adds no condition.
            if (!string.IsNullOrWhiteSpace(selection.From)) result.Add(new(field, AnalyticsFilterOperator.GreaterThanOrEqualTo, selection.From.Trim(), null));
            if (!string.IsNullOrWhiteSpace(selection.To)) result.Add(new(field, AnalyticsFilterOperator.LessThanOrEqualTo, selection.To.Trim(), null));
        }
        else if (values.Count > 0)
            result.Add(new(field, Excludes(filter.Operator) ? AnalyticsFilterOperator.NotIn : AnalyticsFilterOperator.In, null, values));
        else if (IsValueless(filter.Operator))
        {
            // A valueless operator adds a condition only when the viewer switched it on; left off,
            // the filter adds nothing.
            if (selection.Enabled) result.Add(new(field, filter.Operator, null, null));
        }
        else if (!string.IsNullOrEmpty(selection.Value))
            result.Add(filter.Operator == AnalyticsFilterOperator.In || filter.Operator == AnalyticsFilterOperator.NotIn
                ? new(field, filter.Operator, null, [selection.Value])
                : new(field, filter.Operator, selection.Value, null));
        // An empty list means nothing usable was chosen, which is how IsActive tells an unused
        // filter. A single value under In or NotIn is wrapped in a list because those operators
        // read Values.
        return result;
    }

    /// <summary>
    /// NotEquals is grouped with NotIn, so a value list chosen for a does-not-equal filter still
    /// excludes those values.
    /// </summary>
    private static bool Excludes(AnalyticsFilterOperator op)
        => op == AnalyticsFilterOperator.NotIn || op == AnalyticsFilterOperator.NotEquals;

    private static bool IsValueless(AnalyticsFilterOperator op)
        => op == AnalyticsFilterOperator.IsEmpty || op == AnalyticsFilterOperator.IsNotEmpty;

    /// <summary>
    /// Blank text returns true with a null value, so a blank bound counts as open rather than
    /// invalid.
    /// </summary>
    private static bool TryNumber(string? text, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // With the invariant culture and NumberStyles.Float, "1.5" and "1e3" parse, while "1,5"
        // and thousands separators fail.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return false;
        value = number;
        return true;
    }

    /// <summary>
    /// A blank To gives "≥ From" and a blank From gives "≤ To"; with both set, for example "10" and
    /// "20", the text is "10 – 20".
    /// </summary>
    private static string Range(string? from, string? to)
        => string.IsNullOrWhiteSpace(to) ? $"≥ {from}" : string.IsNullOrWhiteSpace(from) ? $"≤ {to}" : $"{from} – {to}";

    /// <summary>
    /// Only the exact yyyy-MM-dd form, after trimming, is accepted; blank text is an open bound,
    /// and anything else throws.
    /// </summary>
    private static DateOnly? ParseDate(string? text)
        => string.IsNullOrWhiteSpace(text) ? null
            : DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date
            : throw new ArgumentException("Enter valid dates.");

    /// <summary>
    /// The invariant culture keeps the Gregorian yyyy-MM-dd form whatever the current culture's
    /// calendar.
    /// </summary>
    private static string IsoDate(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
