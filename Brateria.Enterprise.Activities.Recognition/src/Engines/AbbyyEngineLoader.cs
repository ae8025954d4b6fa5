/*
 * Picks the ABBYY folder, starts the engine in a separate host process, and keeps the loader and
 * the engine together so one Dispose unloads both. AbbyyEngine holds the single instance and calls
 * Dispose from UnloadEngine.
 */
using System;
using System.Diagnostics;
using Brateria.Enterprise.Common;
using FREngine;

namespace Brateria.Enterprise.Activities.Recognition.Engines
{
    /// <summary>
    /// Owns the out-of-process loader of the ABBYY engine and the engine it loads. Dispose unloads
    /// them.
    /// </summary>
    public sealed class AbbyyEngineLoader : IDisposable
    {
        private IEngineLoader _engineLoader;
        private IEngine _engine;

        public AbbyyEngineLoader(string folder)
        {
            // An explicit folder wins, then the designer folder outside the server, then the
            // configured default.
            CurrentAbbyyFolder = Global.AbbyyFolder;
            if (Global.ExecutingAssembly != ExecutingAssembly.Service && !string.IsNullOrWhiteSpace(Global.AbbyyFolderDesigner))
                CurrentAbbyyFolder = Global.AbbyyFolderDesigner;
            if (!string.IsNullOrWhiteSpace(folder))
                CurrentAbbyyFolder = folder;

            // The engine runs in a host process created by OutprocLoaderClass. The id of this
            // client process is handed to that host before the engine is initialised.
            _engineLoader = new OutprocLoaderClass();
            ((IHostProcessControl)_engineLoader).SetClientProcessId(Process.GetCurrentProcess().Id);
            _engine = _engineLoader.InitializeEngine(AbbyyEngine.GetCustomerProjectId(),
                Global.AbbyyLicenseOnlinePath ?? string.Empty,
                Global.AbbyyLicenseOnlinePassword ?? string.Empty,
                string.Empty, string.Empty,
                false);
        }

        public string CurrentAbbyyFolder { get; }

        public IEngine Engine => _engine;

        public void Dispose()
        {
            // The engine reference is dropped first, so Engine returns null from here on, even if
            // ExplicitlyUnload throws.
            _engine = null;
            try
            {
                _engineLoader?.ExplicitlyUnload();
            }
            finally
            {
                _engineLoader = null;
                // The finally runs even when unloading throws. Collecting and waiting for
                // finalizers lets unreferenced engine wrappers be released at once.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
