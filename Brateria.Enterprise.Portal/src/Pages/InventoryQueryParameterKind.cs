/*
 * Parameter kinds for inventory queries; Text is zero and the default.
 */
namespace Brateria.Enterprise.Portal.Pages
{
    public enum InventoryQueryParameterKind
    {
        Text,
        Number,
        State,
        ProcessStepId,
        ProcessStepName
    }
}
