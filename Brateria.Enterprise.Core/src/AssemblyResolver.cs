using System;
using System.Linq;
using System.Reflection;

namespace Brateria.Enterprise.Core
{
    /// <summary>
    /// Resolves an assembly that the runtime cannot find by its name among the assemblies already
    /// loaded, such as the script assemblies ScriptAssemblyLoader loads from bytes.
    /// </summary>
    public static class AssemblyResolver
    {
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => string.Equals(p.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
