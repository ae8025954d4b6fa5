/*
 * An immutable pair of an inventory id and its name, compared by value.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed record SelectionListInventoryChoice(Guid Id, string Name);
