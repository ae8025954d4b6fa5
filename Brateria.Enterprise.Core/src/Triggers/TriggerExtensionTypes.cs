/*
 * Trigger extension kinds with explicit values, from Rdy at 0 through Err at 3.
 */
namespace Brateria.Enterprise.Core.Triggers
{
    public enum TriggerExtensionTypes
    {
        Rdy=0,
        Bsy = 1,
        Imp = 2,
        Err=3
    }
}
