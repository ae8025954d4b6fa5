using System;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Inventory.Services
{
    /// <summary>
    /// Confirmation selected for one direct inventory document.
    /// </summary>
    /// <param name="ConfirmationId">Exact confirmation identifier that supplied the result.</param>
    /// <param name="Revision">Document-link revision supplied to the clean work area.</param>
    /// <param name="Document">Clean work-area document populated with the persisted payloads.</param>
    public sealed record SelectionListAppliedResult(
        Guid ConfirmationId,
        long Revision,
        WorkflowDocument Document);
}
