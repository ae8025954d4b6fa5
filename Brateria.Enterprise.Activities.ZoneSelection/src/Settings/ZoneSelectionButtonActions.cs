/*
 * Action kinds a zone selection button can run; Script is the only one.
 */
namespace Brateria.Enterprise.Activities.ZoneSelection.Settings;

public enum ZoneSelectionButtonActions
{
    Script
}
