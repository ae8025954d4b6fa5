/*
 * Enumerates three database kinds, numbered from zero: dictionary, local, relational.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum DatabaseTypes
    {
        Dictionary = 0,
        LocalDatabase = 1,
        RelationalDatabase = 2

    }
}
