/*
 * Account kinds with explicit values; 0 and 1 are unused, and Cleanup is -1.
 */
namespace Brateria.Enterprise.Core.Settings
{
    public enum AccountTypes
    {
        Cleanup = -1,
        Exchange = 2,
        FileSystem = 3,
        Pst = 4,
        Api = 5,
        ProcessFromSelector = 6,
    }
}
