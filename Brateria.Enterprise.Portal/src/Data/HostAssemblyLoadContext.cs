/*
 * A collectible assembly load context created from a plugin path, so assemblies loaded into it can
 * later be unloaded and the context collected.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Brateria.Enterprise.Portal.Data
{
    public class HostAssemblyLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public HostAssemblyLoadContext(string pluginPath) : base(isCollectible: true)
        {
            _resolver = new AssemblyDependencyResolver(pluginPath);
        }

        protected override Assembly? Load(AssemblyName name)
        {
            // Always return null to delegate to Default ALC
            return null;
        }
    }
}
