using System;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// Loads a project's compiled scripts (Assemblies/&lt;ConfigId&gt;.dll, written by ScriptHandler.CompileSolution)
    /// into the application domain, where the Script activity, script conditions, script rules and script
    /// locators look up their classes by the project id in the assembly name.
    /// </summary>
    public class ScriptAssemblyLoader
    {
        /// <summary>
        /// A missing folder or DLL loads nothing; an assembly of the project that is already loaded is not
        /// loaded again. The DLL is read as bytes, so the file stays free to be rebuilt.
        /// </summary>
        public void LoadScriptAssemblies(string assemblyFolder, Guid configId)
        {
            if (string.IsNullOrWhiteSpace(assemblyFolder))
            {
                return;
            }

            var fileName = Path.Combine(assemblyFolder, configId + ".dll");
            if (!File.Exists(fileName))
            {
                return;
            }

            if (AppDomain.CurrentDomain.GetAssemblies().Any(p => p.FullName.StartsWith(configId.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            AppDomain.CurrentDomain.Load(File.ReadAllBytes(fileName));
        }
    }
}
