/*
 * Eight ways to end batch work; values follow declaration order, so reordering renumbers them.
 */
namespace Brateria.Enterprise.Portal.Data.Validation.Dialogs
{
    public enum BatchCloseOptions
    {
        SuspendWithChanges,
        SuspendWithoutChanges,
        Close,
        Reject,
        Delete,
        MoveToError,
        MoveToProcessed,
        ClosePartial
    }
}
