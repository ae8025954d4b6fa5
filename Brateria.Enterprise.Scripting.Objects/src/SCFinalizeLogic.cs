/*
 * Finalize options: none, delete or permanently delete, always or on success only, or move to a
 * mail folder.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum SCFinalizeLogic
    {
        None = 0,
        DeleteAlways = 1,
        DeleteSuccessOnly = 2,
        MoveToMailFolder = 3,
        PermDeleteAlways = 4,
        PermDeleteSuccessOnly = 5
    }
}
