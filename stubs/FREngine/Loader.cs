// Stand-in for ABBYY FineReader Engine: the loaders that start the engine. ABBYY FineReader Engine
// is not installed here (and no licence is held), so creating a loader refuses as the COM runtime
// does for a class that is not registered.
using System;
using System.Runtime.InteropServices;

namespace FREngine
{
    public interface IEngineLoader
    {
        IEngine InitializeEngine(string customerProjectId, string licensePath, string licensePassword, string dataFolder, string tempFolder, bool isSharedCPUCoresMode);

        void ExplicitlyUnload();
    }

    public interface IHostProcessControl
    {
        int ProcessId { get; }

        void SetClientProcessId(int processId);
    }

    /// <summary>
    /// Out-of-process engine loader. Its construction refuses: the engine cannot be loaded here.
    /// </summary>
    public class OutprocLoaderClass : IEngineLoader, IHostProcessControl
    {
        /// <summary>REGDB_E_CLASSNOTREG, what COM answers for a class that is not installed.</summary>
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        public OutprocLoaderClass()
        {
            throw new COMException("ABBYY FineReader Engine is not installed on this machine (stand-in of FREngine): the engine cannot be loaded and no licence can be used.", ClassNotRegistered);
        }

        public int ProcessId => throw new COMException("ABBYY FineReader Engine is not loaded.", ClassNotRegistered);

        public void SetClientProcessId(int processId) => throw new COMException("ABBYY FineReader Engine is not loaded.", ClassNotRegistered);

        public IEngine InitializeEngine(string customerProjectId, string licensePath, string licensePassword, string dataFolder, string tempFolder, bool isSharedCPUCoresMode)
            => throw new COMException("ABBYY FineReader Engine is not installed on this machine: the engine and its licence cannot be loaded.", ClassNotRegistered);

        public void ExplicitlyUnload()
        {
        }
    }

    public interface ILicense
    {
        string SerialNumber { get; }

        int AvailableEngineModules { get; }

        int get_Volume(LicenseCounterTypeEnum counterType);

        int get_VolumeRefreshingPeriod(LicenseCounterTypeEnum counterType);

        int get_VolumeRemaining(LicenseCounterTypeEnum counterType);
    }

    public interface ILicenses
    {
        int Count { get; }

        ILicense this[int index] { get; }

        ILicense Find(string serialNumber);
    }
}
