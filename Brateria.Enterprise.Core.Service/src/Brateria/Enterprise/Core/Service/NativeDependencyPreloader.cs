using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Brateria.Enterprise.Core.Service;

/// <summary>
/// Loads the Visual C++ runtime of the system before any native library of the engine, so that
/// those libraries bind to the system copy rather than to an older one found beside them.
/// </summary>
public static class NativeDependencyPreloader
{
    private static readonly string[] VisualCppRuntimeLibraries =
    {
        "vcruntime140.dll",
        "vcruntime140_1.dll",
        "msvcp140.dll"
    };

    /// <summary>
    /// Off Windows there is no Visual C++ runtime and nothing is loaded. A library that is not
    /// installed is skipped.
    /// </summary>
    public static void LoadSystemVisualCppRuntime()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        foreach (var library in VisualCppRuntimeLibraries)
        {
            NativeLibrary.TryLoad(Path.Combine(Environment.SystemDirectory, library), out _);
        }
    }
}
