/*
 * Mail priority levels; Normal is zero, so it is the enum's default value.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum SCMailPriority
    {
        Normal = 0,
        Low = 1,
        High = 2
    }
}
