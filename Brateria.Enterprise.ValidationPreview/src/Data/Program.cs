/*
 * Defines a collectible load context and a helper that loads an assembly into it, unloads it right
 * away and returns a weak reference, so a caller can see when the context has been collected.
 */
using System;
using System.Reflection;
using System.Runtime.Loader;

namespace Brateria.Enterprise.ValidationPreview.Data
{
    public class HostAssemblyLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public HostAssemblyLoadContext(string pluginPath) : base(isCollectible: true)
        {
            _resolver = new AssemblyDependencyResolver(pluginPath);
        }

        /// <summary>
        /// Returning null lets the default context resolve every requested assembly.
        /// </summary>
        protected override Assembly Load(AssemblyName name) { return null; }
    }

    class Program
    {
        /// <summary>
        /// NoInlining keeps the context local inside this frame, so no strong reference outlives
        /// the call and the weak reference can go dead.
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
