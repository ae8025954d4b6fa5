using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Brateria.Enterprise.Designer;

/// <summary>
/// Loads the Visual C++ runtime libraries from the Windows system folder by their absolute path,
/// so that they are resident before native modules that depend on them are loaded.
/// The handles stay referenced for the life of the process.
/// </summary>
internal static class VcRuntimePreloader
{
    /// <summary>
    /// Set only after all four libraries have loaded. A missing file throws before this, so it
    /// stays false and a later call runs the whole list again.
    /// </summary>
    static bool _loaded;

    static readonly List<nint> _handles = new List<nint>();

    public static void LoadSystemRuntime()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }
        if (_loaded)
        {
            return;
        }

        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var libraries = new[]
        {
            "VCRUNTIME140.dll",
            "VCRUNTIME140_1.dll",
            "MSVCP140.dll",
            "MSVCP140_1.dll"
        };
        foreach (var library in libraries)
        {
            var path = Path.Combine(systemDirectory, library);
            // Checking first makes a missing runtime fail with its full system path instead of a
            // native load error.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Required Visual C++ runtime file was not found: " + path, path);
            }
            // Handles are kept and never freed, so each library stays loaded.
            _handles.Add(NativeLibrary.Load(path));
        }
        _loaded = true;
    }
}
