/*
 * Initializes the native Foxit SDK at most once per process. On non-Windows systems
 * InitializeEngine first installs a resolver that loads libfsdk.so from the application's base
 * directory. It then reads the serial number and key from environment variables, with built-in
 * fallbacks. IsLibraryInitialized gates the Library.Initialize call, and ShutdownEngine releases
 * the library while discarding any exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Starts the Foxit engine once per process. The licence comes from BRATERIA_FOXIT_SN and
    /// BRATERIA_FOXIT_KEY, with the built-in defaults used when a variable is missing.
    /// </summary>
    public class FoxitInitializer
    {
        private const string DefaultSn = "YOUR_FOXIT_SN";
        private const string DefaultKey = "YOUR_FOXIT_KEY";

        /// <summary>
        /// Set before registering, because NativeLibrary.SetDllImportResolver throws
        /// InvalidOperationException when an assembly already has a resolver.
        /// </summary>
        private static bool _resolverRegistered;

        public static bool IsLibraryInitialized { get; private set; } = false;

        public static void InitializeEngine()
        {
            // This must run before the first call into foxit.common.Library, so that the SDK's
            // native imports go through the resolver.
            EnsureNativeLibraryResolver();

            var sn = ResolveLicenseValue("BRATERIA_FOXIT_SN", DefaultSn);
            var key = ResolveLicenseValue("BRATERIA_FOXIT_KEY", DefaultKey);

            if (!IsLibraryInitialized)
            {
                var error = global::foxit.common.Library.Initialize(sn, key);
                // On a failure code the exception leaves IsLibraryInitialized false, so a later
                // call tries Initialize again.
                if (error != global::foxit.common.ErrorCode.e_ErrSuccess)
                {
                    throw new Exception($"Foxit Library Initialize Error: {error}");
                }
                IsLibraryInitialized = true;
            }
        }

        private static void EnsureNativeLibraryResolver()
        {
            if (OperatingSystem.IsWindows() || _resolverRegistered)
            {
                return;
            }

            _resolverRegistered = true;
            NativeLibrary.SetDllImportResolver(typeof(global::foxit.common.Library).Assembly, (libraryName, assembly, searchPath) =>
            {
                // All four names are served by the same libfsdk.so file in
                // AppContext.BaseDirectory.
                if (libraryName == "fsdk" || libraryName == "fsdk.dll" || libraryName == "libfsdk" || libraryName == "libfsdk.so")
                {
                    var candidate = Path.Combine(AppContext.BaseDirectory, "libfsdk.so");
                    if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
                    {
                        return handle;
                    }
                }

                // Returning IntPtr.Zero makes the runtime fall back to its default probing for
                // this name.
                return IntPtr.Zero;
            });
        }

        private static string ResolveLicenseValue(string environmentVariable, string defaultValue)
        {
            var configured = Environment.GetEnvironmentVariable(environmentVariable);
            // A null, empty or whitespace-only variable counts as unset.
            return string.IsNullOrWhiteSpace(configured) ? defaultValue : configured;
        }

        public static void ShutdownEngine()
        {
            try
            {
                global::foxit.common.Library.Release();
            }
            catch (Exception)
            {
            }
        }
    }
}
