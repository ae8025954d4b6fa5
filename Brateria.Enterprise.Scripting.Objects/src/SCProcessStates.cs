/*
 * Process states from Undefined at -1 upward; no member takes 10 to 12, so ReprocessPending and
 * SendToErrorPending take 13 and 14.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum SCProcessStates
    {
        Undefined = -1,
        Ready = 0,
        Suspended = 1,
        Completed = 2,
        Rejected = 3,
        Reserved = 4,
        Error = 5,
        Missing = 6,
        Processing = 7,
        Outdated = 8,
        DeletionPending = 9,
        ReprocessPending = 13,
        SendToErrorPending = 14
    }
}
