/*
 * Value-equal record holding a process key and work-process key, status and reason.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public sealed record SCSelectionListProposal(string ProcessKey, string WorkProcessKey, string WorkProcessStatus, string WorkProcessReason)
    {
    }
}
