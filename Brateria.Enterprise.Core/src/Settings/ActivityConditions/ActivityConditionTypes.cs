/*
 * Activity condition kinds: None is 0, Script is 2, and 1 is unassigned.
 */
namespace Brateria.Enterprise.Core.Settings.ActivityConditions
{
    public enum ActivityConditionTypes
    {
        None = 0,
        Script = 2
    }
}
