/*
 * Runs an async operation on the thread pool and blocks until it finishes, rethrowing its
 * exception without wrapping it.
 */
namespace Brateria.Zgw;

internal static class ZgwSync
{
    internal static T Run<T>(Func<Task<T>> operation) => Task.Run(operation).GetAwaiter().GetResult();
}
