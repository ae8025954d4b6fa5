/*
 * Picks the diagnostic output format for selection lists: none, CSV, JSON Lines, or both.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

public enum SelectionListDiagnosticOutputMode
{
    Disabled,

    Csv,

    JsonLines,

    Both
}
