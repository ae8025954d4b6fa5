using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using FREngine;

namespace Brateria.Enterprise.Activities.Recognition.Engines
{
    /// <summary>
    /// The one ABBYY engine of the process: loaded on first use, with the licence the settings
    /// name, and unloaded on request. Licence figures are read from the engine.
    /// </summary>
    public static class AbbyyEngine
    {
        private static AbbyyEngineLoader _engineLoader;

        public static AbbyyEngineLoader EngineLoader
        {
            get
            {
                if (_engineLoader == null)
                    InitializeEngine();
                return _engineLoader;
            }
        }

        public static void InitializeEngine(string folder = null)
        {
            if (_engineLoader != null)
                return;

            _engineLoader = new AbbyyEngineLoader(folder);
            try
            {
                _engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_TextExtraction);
                _engineLoader.Engine.LoadModule(FREngineModuleEnum.FREngineModule_BarcodeReader);

                // A server always uses the fixed key; elsewhere the designer key when it is set.
                if (Global.ExecutingAssembly == ExecutingAssembly.Service)
                    SetLicense(Global.AbbyyLicenseKeyFixed);
                else if (!string.IsNullOrWhiteSpace(Global.AbbyyLicenseKeyDesigner))
                    SetLicense(Global.AbbyyLicenseKeyDesigner);
                else
                    SetLicense(Global.AbbyyLicenseKeyFixed);
            }
            catch
            {
                UnloadEngine();
                throw;
            }
        }

        public static void UnloadEngine()
        {
            var engineLoader = _engineLoader;
            if (engineLoader == null)
                return;

            _engineLoader = null;
            engineLoader.Dispose();
        }

        /// <summary>
        /// Makes the licence with that serial number the engine's current licence. A blank serial
        /// leaves the licence as it is; a serial the engine does not offer throws.
        /// </summary>
        public static void SetLicense(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
                return;

            ILicenses licenses = EngineLoader.Engine.GetAvailableLicenses(GetCustomerProjectId(), "0");
            ILicense license = licenses.Find(serial) ?? throw new Exception("ABBYY license '" + serial + "' is not valid");
            EngineLoader.Engine.SetCurrentLicense(license, false);
            Global.AbbyyLicenseKeyActive = license.SerialNumber;
        }

        public static List<string> GetLicenseKeys()
        {
            var keys = new List<string>();
            ILicenses licenses = EngineLoader.Engine.GetAvailableLicenses(GetCustomerProjectId(), "0");
            for (int i = 0; i < licenses.Count; i++)
            {
                keys.Add(licenses[i].SerialNumber);
            }

            return keys;
        }

        /// <summary>
        /// Pages left on the current licence, in percent of its volume.
        /// </summary>
        public static double GetLicensePercRemaining()
        {
            var license = EngineLoader.Engine.CurrentLicense;
            var total = license.get_Volume(LicenseCounterTypeEnum.LCT_Pages);
            return total <= 0 ? 100 : license.get_VolumeRemaining(LicenseCounterTypeEnum.LCT_Pages) * 100.0 / total;
        }

        public static List<LicenseInfo> GetAbbyyLicenseInfos()
        {
            var infos = new List<LicenseInfo>();
            ILicenses licenses = EngineLoader.Engine.GetAvailableLicenses(GetCustomerProjectId(), "0");
            for (int i = 0; i < licenses.Count; i++)
            {
                var license = licenses[i];
                infos.Add(new LicenseInfo()
                {
                    LicenseId = license.SerialNumber,
                    LicenseType = LicenseInfo.Types.Abbyy,
                    RenewalType = LicenseInfo.RenewalTypes.Recurring,
                    CntRemaining = license.get_VolumeRemaining(LicenseCounterTypeEnum.LCT_Pages),
                    CntTotal = license.get_Volume(LicenseCounterTypeEnum.LCT_Pages),
                });
            }

            return infos;
        }

        internal static string GetCustomerProjectId()
        {
            return "YOUR_CUSTOMER_PROJECT_ID";
        }
    }
}
