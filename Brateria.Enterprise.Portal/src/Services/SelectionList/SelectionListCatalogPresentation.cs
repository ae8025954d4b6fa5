/*
 * Builds display text for selection-list catalog entries: list and process titles, candidate
 * headings, breadcrumb-style choice titles and retention summaries. ChoiceTitle and
 * CandidateHeading compose ListTitle and ProcessTitle. The list level appears in ChoiceTitle only
 * when processes point to more than one list id. An optional subprocess narrows the heading and
 * the retention rules, and Period turns period strings into short unit text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

internal static class SelectionListCatalogPresentation
{
    /// <summary>
    /// Skip(1).Any() is true only when a second distinct ordinal list id exists, and it stops
    /// looking as soon as it finds one.
    /// </summary>
    internal static bool HasMultipleLists(SelectionListCatalog catalog)
        => catalog.Processes.Select(p => p.SelectionListId).Distinct(StringComparer.Ordinal).Skip(1).Any();

    /// <summary>
    /// Uses the matching source's non-empty Title first, then the process's SelectionListTitle
    /// unless it is blank, then the raw list id.
    /// </summary>
    internal static string ListTitle(SelectionListCatalog catalog, SelectionListProcess process)
        => catalog.Sources.FirstOrDefault(s => s.SourceId == process.SelectionListId)?.Title is { Length: > 0 } title
            ? title : string.IsNullOrWhiteSpace(process.SelectionListTitle) ? process.SelectionListId : process.SelectionListTitle;

    /// <summary>
    /// The code is prefixed only when it is non-blank and differs from the official title, for
    /// example "1.2 · Title".
    /// </summary>
    internal static string ProcessTitle(SelectionListProcess process)
        => !string.IsNullOrWhiteSpace(process.Code) && process.Code != process.Official.Title
            ? process.Code + " · " + process.Official.Title : process.Official.Title;

    internal static string CandidateHeading(SelectionListCatalog catalog,
        SelectionListProcess process, SelectionListSubprocess? work)
    {
        // A subprocess's source record id is preferred as the code; the process code is used only
        // when it differs from the official title.
        var code = work?.SourceRecordId;
        if (string.IsNullOrWhiteSpace(code) && process.Code != process.Official.Title) code = process.Code;
        // Without a subprocess the heading names the list, not the process.
        var title = work is null ? ListTitle(catalog, process) : process.Official.Title;
        // A code equal to the title is dropped to avoid output such as "X | X".
        return !string.IsNullOrWhiteSpace(code) && code != title ? code + " | " + title : title;
    }

    internal static string ChoiceTitle(SelectionListCatalog catalog,
        SelectionListProcess process, string subclassKey)
    {
        // For example, "List › 1.2 · Process › Work"; single-list catalogs omit the first segment.
        var path = new List<string>();
        if (HasMultipleLists(catalog)) path.Add(ListTitle(catalog, process));
        path.Add(ProcessTitle(process));
        // An unmatched key adds no third segment; two subprocesses with the same key make
        // SingleOrDefault throw.
        if (process.Subprocesses.SingleOrDefault(s => s.SubprocessKey == subclassKey) is { } work)
            path.Add(work.Name);
        return string.Join(" › ", path);
    }

    /// <summary>Repeated lower-level rules collapse into one effective rule.</summary>
    internal static string Retention(SelectionListProcess process,
        SelectionListSubprocess? work = null)
        => string.Join(" / ", process.ValuationRules
            .Where(r => r.Enabled && (work is null || work.ValuationRuleIds.Contains(r.RuleId, StringComparer.Ordinal)))
            .Select(r => r.Action == "Preserve" ? "B"
                : r.Action == "Destroy" ? "V · " + Period(r.Period) : "Onbekend")
            .Distinct(StringComparer.Ordinal));

    /// <summary>
    /// "P10Y6M" becomes "10 jr 6 mnd". Text that does not match is returned unchanged, and a bare
    /// "P" matches with no parts and yields an empty string.
    /// </summary>
    private static string Period(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "termijn onbekend";
        var match = Regex.Match(value, @"^P(?:(\d+)Y)?(?:(\d+)M)?(?:(\d+)D)?$",
            RegexOptions.CultureInvariant);
        if (!match.Success) return value;
        string[] units = ["jr", "mnd", "d"];
        // Skip(1) drops the whole-match group so that i lines up with units. int.Parse strips
        // leading zeros ("P05D" gives "5 d") and throws on digit runs beyond int range.
        return string.Join(" ", match.Groups.Cast<Group>().Skip(1).Select((part, i) => part.Success
            ? int.Parse(part.Value, CultureInfo.InvariantCulture) + " " + units[i] : null).Where(p => p is not null));
    }
}
