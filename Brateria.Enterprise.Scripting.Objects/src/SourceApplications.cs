/*
 * Identifies which part of the application a script runs from: Other is zero, then activities,
 * modules, conditions and the selection-list locator, up to Telemetry at 13.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum SourceApplications
    {
        Other = 0,
        ExtractionActivity = 1,
        ValidationActivity = 2,
        ClassificationActivity = 3,
        SortActivity = 4,
        ActivityConditions = 5,
        ValidationModule = 6,
        ZoneSelectionActivity = 7,
        ZoneSelectionModule = 8,
        FlowConditions = 9,
        DocumentReviewActivity = 10,
        DocumentReviewModule = 11,
        SelectionListLocator = 12,
        // Pinned selection-list scripts replayed from a bundle (011 SelectionListScriptBundle).
        Telemetry = 13
    }
}
