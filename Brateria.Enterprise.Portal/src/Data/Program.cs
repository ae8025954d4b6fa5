/*
 * Loads an assembly into a throwaway collectible context, starts unloading it, and returns a weak
 * reference.
 */
using System.Runtime.Loader;

namespace Brateria.Enterprise.Portal.Data
{
    internal class Program
    {
        /// <summary>
        /// NoInlining keeps the context reference confined to this frame, so the weak reference can
        /// go dead after return.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ExecuteAndUnload(string assemblyPath, out WeakReference alcWeakRef)
        {
            var alc = new HostAssemblyLoadContext(assemblyPath);
            alcWeakRef = new WeakReference(alc);
            alc.LoadFromAssemblyPath(assemblyPath);
            alc.Unload();
        }
    }
}
