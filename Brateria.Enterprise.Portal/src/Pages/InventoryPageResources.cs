/*
 * Empty type used as the resource type argument of the inventory page models' base class.
 */
using Telerik.Blazor.Components.Common;

namespace Brateria.Enterprise.Portal.Pages
{
    public sealed class InventoryPageResources : BaseComponent;
}
