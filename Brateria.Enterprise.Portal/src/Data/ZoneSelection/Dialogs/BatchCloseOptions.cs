/*
 * Five batch closing choices, matching the validation enum's first five in order and number.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs
{
    public enum BatchCloseOptions
    {
        SuspendWithChanges,
        SuspendWithoutChanges,
        Close,
        Reject,
        Delete
    }
}
