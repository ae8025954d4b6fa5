/*
 * Declares one update keyed by host and index, returning a success flag.
 */
namespace Brateria.Enterprise.ClassBuilderBert.Repositories
{
    public interface IServiceActionRepository
    {
        bool UpdateService(string hostName, int serviceIndex, string logFolder);
    }
}
