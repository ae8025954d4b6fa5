/*
 * Immutable record pairing a condition's key with its display label.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList
{
    public sealed record SelectionListCondition( string Key, string Label );
}
