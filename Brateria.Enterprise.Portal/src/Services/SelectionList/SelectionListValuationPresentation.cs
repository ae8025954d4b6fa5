/*
 * Builds the strings that show a document's valuation: the selection-list title of the catalog
 * process matching the decision's class key, a retention text, and a destruction date with an
 * optional explanation. Create checks cases in a fixed order (hotspot, missing rule, preserve
 * action, period parsing, legal hold, trigger-field setting, extracted values) and returns a
 * specific Dutch message at the first case that applies. A date is computed only when the period
 * parses and the trigger field yields exactly one distinct valid date. In that case the period is
 * added to the trigger date: years first, then months, then weeks and days.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

/// <summary>
/// The valuation as shown to the employee, resolved against the catalog rather than
/// echoed from the profile or extraction.
///
/// The destruction date is the trigger date, read from the extraction field named by
/// Profile.RetentionTriggerDateField, plus the catalog period.
/// Absence of a decision or an unambiguous date yields an explicit unavailable/not-calculable state.
/// </summary>
internal sealed record SelectionListValuationPresentation(
    string SelectionList,
    string Retention,
    string DateLabel,
    string DateText,
    string? DateExplanation = null) {
    static readonly CultureInfo Dutch = CultureInfo.GetCultureInfo("nl-NL");
    /// <summary>
    /// Accepts only Y, M, W and D parts, in that order, as whole numbers. "P7Y" and "P1Y6M" match;
    /// "PT1H" and "P1.5Y" do not.
    /// </summary>
    static readonly Regex PeriodPattern = new(
        @"^P(?:(\d+)Y)?(?:(\d+)M)?(?:(\d+)W)?(?:(\d+)D)?$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Checked before DateTimeOffset.TryParse so that only full ISO-style timestamps reach that
    /// more lenient parser.
    /// </summary>
    static readonly Regex TimestampPattern = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})?$",
        RegexOptions.CultureInvariant);

    internal static SelectionListValuationPresentation Create(
        SelectionListDocument document, SelectionListDecision decision, SelectionListValuationRule? rule) {

        // SingleOrDefault throws if the catalog holds more than one process with this key.
        var process = document.Catalog.Processes.SingleOrDefault(p => p.ProcessKey == decision.ClassKey);
        var selectionList = process is null ? "Nog te bepalen" : SelectionListCatalogPresentation.ListTitle(document.Catalog, process);
        if (string.IsNullOrWhiteSpace(selectionList))
            selectionList = "Niet beschikbaar";

        // A hotspot wins over every other case, including a missing rule, and shows no date line.
        if (decision.Markings.Hotspot)
            return new(selectionList, "Blijvend bewaren (hotspot)", null, null);
        if (rule is null)
            return new(selectionList, "Nog te bepalen", null, null);
        // Shows the catalog's own wording unless it is structured data or a bare preserve code.
        if (rule.Action == "Preserve")
            return new(selectionList, PlainCatalogText(rule.Raw) ?? "Blijvend bewaren", null, null);

        var periodAvailable = TryPeriod(rule.Period, out var period);
        // An unparsable period is shown as written. An empty one falls back to the rule's plain
        // text.
        var retention = periodAvailable ? PeriodLabel(period) : rule.Period;
        if (string.IsNullOrWhiteSpace(retention))
            retention = PlainCatalogText(rule.Raw) ?? "Niet beschikbaar";
        if (!string.IsNullOrWhiteSpace(rule.Trigger?.Description))
            retention = $"{retention} · {rule.Trigger.Description}";
        var result = new SelectionListValuationPresentation(
            selectionList,
            retention,
            DateLabel: "Vernietigen per",
            DateText: null);

        // Legal hold is checked after the retention text is built, so retention still shows and
        // only the date is suspended.
        if (decision.Markings.LegalHold)
            return result with { DateText = "Opgeschort (juridische blokkade)" };
        if (!periodAvailable)
            return result with { DateText = "Niet te berekenen uit de catalogustermijn" };

        var triggerDateField = document.Profile.RetentionTriggerDateField;
        if (string.IsNullOrWhiteSpace(triggerDateField))
            return result with {
                DateText = "Niet beschikbaar — triggerdatumveld niet ingesteld"
            };

        // Values are trimmed, blanks dropped and exact duplicates merged. So "2020-01-01" twice
        // counts once, but "2020-01-01" and "01-01-2020" count as two and block the date.
        var extracted = (document.Form.Result(triggerDateField)?.Alternatives
            .Select(a => a.Value?.Trim())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.Ordinal)
            .ToArray()) ?? [];
        if (extracted.Length == 0)
            return result with {
                DateText = "Niet beschikbaar — triggerdatum ontbreekt",
                DateExplanation = $"Extractieveld: {triggerDateField}"
            };
        if (extracted.Length > 1)
            return result with {
                DateText = "Niet beschikbaar — meerdere triggerdatums",
                DateExplanation = $"Extractieveld: {triggerDateField}"
            };
        if (!TryDate(extracted[0], out var trigger))
            return result with {
                DateText = "Niet beschikbaar — triggerdatum is geen geldige volledige datum",
                DateExplanation = $"Extractieveld: {triggerDateField}"
            };

        try {
            // Example: trigger 31-01-2020 with P1Y1M gives 31-01-2021, then 28-02-2021, because
            // AddMonths clamps to the month end. The checked block turns an overflow of weeks
            // times seven into OverflowException.
            var destruction = trigger.AddYears(period.Years).AddMonths(period.Months).AddDays(checked(period.Weeks * 7 + period.Days));
            return result with {
                DateText = destruction.ToString("dd-MM-yyyy", Dutch),
                DateExplanation = $"Triggerdatum {trigger.ToString("dd-MM-yyyy", Dutch)} uit extractieveld '{triggerDateField}' + {PeriodLabel(period)}."
            };
        } catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException) {
            // Reached for results past the last representable date, or when weeks times seven plus
            // days overflows.
            return result with { DateText = "Niet te berekenen — termijn valt buiten het datumbereik" };
        }
    }

    /// <summary>
    /// Returns null for empty text, JSON-like payloads and bare preserve codes, so callers fall
    /// back to their own label.
    /// </summary>
    static string? PlainCatalogText(string? value) {
        value = value?.Trim();
        // Structured catalog terms are implementation payloads, not employee text.
        return string.IsNullOrEmpty(value) || value.StartsWith('{') || value.StartsWith('[') || value is "B" or "Bewaren" or "Preserve"
            ? null
            : value;
    }

    static bool TryDate(string value, out DateOnly date) {
        // Day-first formats are read invariantly, so "5-3-2020" is 5 March 2020.
        if (DateOnly.TryParseExact(value, ["yyyy-MM-dd", "d-M-yyyy", "d/M/yyyy", "yyyyMMdd"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return true;
        if (TimestampPattern.IsMatch(value)
            && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamped)) {
            // Uses the timestamp's own clock time without converting to UTC, so
            // "2020-01-01T23:30:00-05:00" yields 01-01-2020.
            date = DateOnly.FromDateTime(stamped.DateTime);
            return true;
        }
        return false;
    }

    static bool TryPeriod(string? value, out (int Years, int Months, int Weeks, int Days) period) {
        period = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var match = PeriodPattern.Match(value);
        // The pattern also matches a bare "P" with every part empty, so that case is rejected
        // here.
        if (!match.Success || match.Groups.Cast<Group>().Skip(1).All(g => !g.Success))
            return false;
        var parts = new int[4];
        for (var i = 0; i < parts.Length; i++) {
            // NumberStyles.None allows digits only. A part too large for int, such as
            // 99999999999Y, makes the whole period invalid.
            if (match.Groups[i + 1].Success && !int.TryParse(match.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
                return false;
        }
        period = (parts[0], parts[1], parts[2], parts[3]);
        return true;
    }

    static string PeriodLabel((int Years, int Months, int Weeks, int Days) period) {
        var parts = new List<string>();
        if (period.Years > 0) parts.Add($"{period.Years} jaar");
        if (period.Months > 0) parts.Add($"{period.Months} {(period.Months == 1 ? "maand" : "maanden")}");
        if (period.Weeks > 0) parts.Add($"{period.Weeks} {(period.Weeks == 1 ? "week" : "weken")}");
        if (period.Days > 0) parts.Add($"{period.Days} {(period.Days == 1 ? "dag" : "dagen")}");
        // A period whose parts are all zero, such as "P0D", is labelled "0 dagen".
        return parts.Count == 0 ? "0 dagen" : string.Join(" ", parts);
    }
}
