/*
 * Keeps one process-wide ABBYY engine loader, created on first use of EngineLoader or by
 * InitializeEngine, which builds the loader, loads three modules and sets a licence, retrying on
 * failure. UnloadEngine and RestartEngine tear down and rebuild the shared _engineLoader field.
 * IsEngineRestartRequired and FormatExceptionDetails walk the whole inner-exception chain to
 * decide on a restart and to describe the failure.
 */
using FREngine;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Activities.Redaction.Engines;

internal static class RedactionAbbyyEngine
{
    /// <summary>
    /// Null means no engine is loaded; the teardown and restart paths read this field directly, so
    /// they never trigger the getter's lazy initialization.
    /// </summary>
    private static RedactionEngineLoader _engineLoader = null!;

    public static RedactionEngineLoader EngineLoader
    {
        get
        {
            if (_engineLoader == null)
                InitializeEngine();
            return _engineLoader;
        }
        private set { _engineLoader = value; }
    }

    public static void InitializeEngine(string folder = null)
    {
        // Returns at once when a loader exists, so repeated calls keep a single instance and
        // ignore any folder passed.
        if (_engineLoader != null)
            return;

        int numberOfRetries = 0;

        while (true)
        {
            try
            {
                _engineLoader = new RedactionEngineLoader(folder);

                _engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_TextExtraction);
                _engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_BarcodeReader);
                _engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_BarcodeReading);

                // The service always uses the fixed key; other hosts use a non-blank designer key
                // and otherwise fall back to the fixed one.
                if (Global.ExecutingAssembly == ExecutingAssembly.Service)
                    SetLicense(Global.AbbyyLicenseKeyFixed);
                else if (!string.IsNullOrWhiteSpace(Global.AbbyyLicenseKeyDesigner))
                    SetLicense(Global.AbbyyLicenseKeyDesigner);
                else
                    SetLicense(Global.AbbyyLicenseKeyFixed);
            }
            catch (Exception e)
            {
                // When no licence is free, it waits 500 ms and tries again without counting toward
                // the retry limit.
                if (e.Message.Contains("There are no free licenses"))
                {
                    Thread.Sleep(500);
                    continue;
                }

                // Any other error retries while the counter is 0 and 1 and throws on the third
                // failure, so there are three attempts in all. The partly built loader is unloaded
                // first, so the next attempt starts from null.
                if (numberOfRetries++ < 2)
                {
                    UnloadEngine();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    continue;
                }
                else
                    throw new RestartRequiredException(e.Message);
            }

            break;
        }
    }

    public static void UnloadEngine()
    {
        var engineLoader = _engineLoader;
        if (engineLoader == null)
            return;

        // Cleared before disposing, so a Dispose that throws still leaves the class unloaded.
        EngineLoader = null;

        try
        {
            engineLoader.Dispose();
        }
        finally
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    internal static void RestartEngine()
    {
        // Read before UnloadEngine clears the field, so the rebuilt engine reuses the same folder;
        // it is null when nothing was loaded.
        string folder = _engineLoader?.CurrentAbbyyFolder;
        UnloadEngine();
        InitializeEngine(folder);
    }

    internal static bool IsEngineRestartRequired(Exception exception)
    {
        var exceptionChain = GetExceptionChain(exception).ToList();

        if (IsLicensingServiceCommunicationFault(exceptionChain))
            return true;

        foreach (var currentException in exceptionChain)
        {
            // The cast to uint lets the signed HResult compare with the unsigned hex literals; any
            // exception in the chain can match.
            var hResult = (uint)currentException.HResult;

            if (hResult == 0x80010105u || hResult == 0x80070006u || hResult == 0x800706BAu)
                return true;

            if (currentException is OutOfMemoryException)
                return true;
        }

        return false;
    }

    internal static string FormatExceptionDetails(Exception exception)
    {
        // With an outer and an inner exception, the outer's "ExceptionType=...; HRESULT=0x...;
        // Message=..." comes first, joined to the inner's by " --> ".
        return string.Join(" --> ", GetExceptionChain(exception)
            .Select(currentException => $"ExceptionType={currentException.GetType().FullName}; " +
                                        $"HRESULT=0x{(uint)currentException.HResult:X8}; " +
                                        $"Message={currentException.Message}"));
    }

    private static IEnumerable<Exception> GetExceptionChain(Exception exception)
    {
        Exception currentException = exception;

        while (currentException != null)
        {
            yield return currentException;

            currentException = currentException.InnerException;
        }
    }

    private static bool IsLicensingServiceCommunicationFault(
        IReadOnlyCollection<Exception> exceptionChain)
    {
        bool isAbbyyLicensingFault = exceptionChain.Any(p =>
            p.Message.Contains("ABBYY Product Licensing Service", StringComparison.OrdinalIgnoreCase));

        if (!isAbbyyLicensingFault)
            return false;

        // The licensing-service text and the handle or RPC text may come from different exceptions
        // in the chain.
        return exceptionChain.Any(p =>
            p.Message.Contains("The handle is invalid", StringComparison.OrdinalIgnoreCase) ||
            p.Message.Contains("The RPC server is unavailable", StringComparison.OrdinalIgnoreCase));
    }

    internal static string GetCustomerProjectId()
    {
        return "YOUR_CUSTOMER_PROJECT_ID";
    }


    private static void SetLicense(string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
            return;

        // It goes through the getter, but InitializeEngine has already set _engineLoader, so this
        // does not start a second initialization.
        ILicenses licenses = EngineLoader.Engine.GetAvailableLicenses(GetCustomerProjectId(), "0");

        // The message for an unknown serial lacks the free-licence text, so InitializeEngine
        // counts it as an ordinary retried failure.
        ILicense license = licenses.Find(serial) ??
                           throw new Exception("ABBYY license '" + serial + "' is not valid");

        _engineLoader.Engine.SetCurrentLicense(license, false);

        Global.AbbyyLicenseKeyActive = license.SerialNumber;
    }
}
