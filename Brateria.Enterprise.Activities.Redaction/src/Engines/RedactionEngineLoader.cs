/*
 * Starts the ABBYY engine in a separate work process, keeps a handle to that process, and
 * initializes the engine with the online licence settings. A failed construction and Dispose both
 * drop the engine reference and force a collection before unloading the loader. Both then stop the
 * work process, waiting up to five seconds before killing it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FREngine;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Redaction.Engines;

internal sealed class RedactionEngineLoader : IDisposable
{
    private IEngineLoader _engineLoader;
    private IEngine _engine;
    private Process? _process;

    public RedactionEngineLoader(string folder)
    {
        CurrentAbbyyFolder = GetConfiguredAbbyyFolder(folder);

        try
        {
            _engineLoader = new OutprocLoaderClass();

            var hostProcessControl = (IHostProcessControl)_engineLoader;
            hostProcessControl.SetClientProcessId(Process.GetCurrentProcess().Id);
            // The host's Process object is kept so StopWorkProcess can wait for it or kill it
            // later.
            _process = Process.GetProcessById(hostProcessControl.ProcessId);

            _engine = _engineLoader.InitializeEngine(
                RedactionAbbyyEngine.GetCustomerProjectId(),
                Global.AbbyyLicenseOnlinePath ?? string.Empty,
                Global.AbbyyLicenseOnlinePassword ?? string.Empty,
                string.Empty, string.Empty,
                false);
        }
        catch (COMException e) when (e.ErrorCode == unchecked((int)0x80070005))
        {
            // The filter catches only this one COM error code and rewraps it with DCOMCNFG
            // guidance. Every other failure goes to the bare catch, and both paths clean up first.
            CleanupAfterFailedLoad();
            throw new Exception(
                "Launch permission for the ABBYY outproc work-process COM object is not granted. Use DCOMCNFG to change security settings for the object. (" +
                e.Message + ")", e);
        }
        catch
        {
            CleanupAfterFailedLoad();
            throw;
        }
    }

    public string CurrentAbbyyFolder { get; }

    public IEngine Engine => _engine;

    public void Dispose()
    {
        // Dropped and finalized first, so this object holds no engine reference when
        // ExplicitlyUnload runs.
        _engine = null;
        GC.Collect();
        GC.WaitForPendingFinalizers();

        try
        {
            if (_engineLoader != null)
            {
                try
                {
                    _engineLoader.ExplicitlyUnload();
                }
                catch
                {
                    // External callers can keep ABBYY engine reference count above zero.
                }
                finally
                {
                    _engineLoader = null;
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }
        finally
        {
            // In a finally block, so the work process is still stopped when unloading throws.
            StopWorkProcess();
        }
    }

    private static string GetConfiguredAbbyyFolder(string folderAbbyy)
    {
        // Argument "D:\x" wins over everything. With no argument, a non-service host with a
        // designer folder set gets that folder, and the service gets Global.AbbyyFolder.
        var abbyyFolder = Global.AbbyyFolder;
        if (Global.ExecutingAssembly != ExecutingAssembly.Service && !string.IsNullOrWhiteSpace(Global.AbbyyFolderDesigner))
            abbyyFolder = Global.AbbyyFolderDesigner;

        if (!string.IsNullOrWhiteSpace(folderAbbyy))
            abbyyFolder = folderAbbyy;
        return abbyyFolder;
    }

    private void CleanupAfterFailedLoad()
    {
        _engine = null;
        GC.Collect();
        GC.WaitForPendingFinalizers();

        try
        {
            _engineLoader?.ExplicitlyUnload();
        }
        catch
        {
            // The instance is already in a faulted state and will be recreated by the caller if retry logic decides to.
        }
        finally
        {
            _engineLoader = null;
            StopWorkProcess();
        }
    }

    private void StopWorkProcess()
    {
        var process = _process;
        if (process == null)
            return;

        // Cleared before waiting, so later calls return early.
        _process = null;

        try
        {
            // Waits up to 5000 ms for the process to exit on its own before killing it; the handle
            // is disposed either way.
            if (!process.WaitForExit(5000))
                process.Kill();
        }
        catch
        {
            // The process can already be unavailable if ABBYY is terminated by the operating system.
        }
        finally
        {
            process.Dispose();
        }
    }
}
