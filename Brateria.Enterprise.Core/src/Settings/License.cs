using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// The licence as LicenseSettings keeps it in the licence file: XmlSerializer form, RSA encrypted.
    /// Holds the end user, the licensed servers and add-ons, and the document and process volumes
    /// (one-time and yearly) with what is left of them.
    /// </summary>
    [Serializable]
    public sealed class License
    {
        public License()
        {
            Addons = new List<Addons>();
            Servers = new List<LicensedServer>();
            Volumes = new List<LicenseVolume>();
            CountersImport = new List<Usage>();
        }

        public Guid Id { get; set; }

        public string EndUserId { get; set; }

        public string EndUserName { get; set; }

        public string ResellerName { get; set; }

        /// <summary>
        /// An add-on licence is not activated itself: it is merged into the activated licence (MergeLicenseFile).
        /// </summary>
        public bool IsAddonLicense { get; set; }

        public DateTime CreationDate { get; set; }

        /// <summary>
        /// No expiration when null.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        public List<Addons> Addons { get; set; }

        public List<LicensedServer> Servers { get; set; }

        public List<LicenseVolume> Volumes { get; set; }

        public bool DocUnlimited { get; set; }

        public bool ProcessUnlimited { get; set; }

        public int DocTotalVolumeOneTime { get; set; }

        public int DocTotalVolumeYearly { get; set; }

        public int DocTotalVolumeAvailableOneTime { get; set; }

        public int DocTotalVolumeAvailableYearly { get; set; }

        public int ProcessTotalVolumeOneTime { get; set; }

        public int ProcessTotalVolumeYearly { get; set; }

        public int ProcessTotalVolumeAvailableOneTime { get; set; }

        public int ProcessTotalVolumeAvailableYearly { get; set; }

        public DateTime LastYearlyReset { get; set; }

        public DateTime LastLicenseReportSent { get; set; }

        public DateTime LastLicenseWarningSent { get; set; }

        /// <summary>
        /// The documents and processes counted per day (IncrementVolume), as the designer's licence page charts them.
        /// </summary>
        public List<Usage> CountersImport { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public int DocTotalVolumeUsedOneTime => DocTotalVolumeOneTime - DocTotalVolumeAvailableOneTime;

        [System.Xml.Serialization.XmlIgnore]
        public int DocTotalVolumeUsedYearly => DocTotalVolumeYearly - DocTotalVolumeAvailableYearly;

        [System.Xml.Serialization.XmlIgnore]
        public int ProcessTotalVolumeUsedOneTime => ProcessTotalVolumeOneTime - ProcessTotalVolumeAvailableOneTime;

        [System.Xml.Serialization.XmlIgnore]
        public int ProcessTotalVolumeUsedYearly => ProcessTotalVolumeYearly - ProcessTotalVolumeAvailableYearly;

        [System.Xml.Serialization.XmlIgnore]
        public int DocTotalVolumeAvailable => DocTotalVolumeAvailableOneTime + DocTotalVolumeAvailableYearly;

        /// <summary>
        /// The licensed server this machine is (by host name); null when it is none of them.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public LicensedServer CurrentServer => Servers?.FirstOrDefault(p => string.Equals(p.Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase));

        [System.Xml.Serialization.XmlIgnore]
        public Guid CurrentServerId => CurrentServer?.ServerId ?? Guid.Empty;

        [System.Xml.Serialization.XmlIgnore]
        public string CurrentServerName => CurrentServer?.Name;

        /// <summary>
        /// Valid while not expired and this machine is one of the licensed servers.
        /// </summary>
        public (bool, DateTime?) Validate()
        {
            if (ExpirationDate.HasValue && ExpirationDate.Value.Date < DateTime.Now.Date)
            {
                return (false, ExpirationDate);
            }

            return (CurrentServer != null, ExpirationDate);
        }

        /// <summary>
        /// The designer's check: valid while not expired and, when checkServer is set, on one of the licensed servers.
        /// </summary>
        public bool ValidateDesigner(bool checkServer)
        {
            if (ExpirationDate.HasValue && ExpirationDate.Value.Date < DateTime.Now.Date)
            {
                return false;
            }

            return !checkServer || CurrentServer != null;
        }

        /// <summary>
        /// Adds an add-on licence to this one: its add-ons and servers that this licence lacks, and its volumes that this
        /// licence does not hold yet (by id), each counted in the totals and what is available.
        /// </summary>
        public void MergeLicenseFile(License addon)
        {
            Addons.AddRange(addon.Addons.Where(p => !Addons.Contains(p)).Distinct());
            Servers.AddRange(addon.Servers.Where(p => !Servers.Any(s => string.Equals(s.Name, p.Name, StringComparison.OrdinalIgnoreCase))));
            foreach (var volume in addon.Volumes.Where(p => Volumes.All(v => v.Id != p.Id)))
            {
                Volumes.Add(volume);
                DocUnlimited |= volume.IsDocUnlimited;
                ProcessUnlimited |= volume.IsProcessUnlimited;
                DocTotalVolumeOneTime += volume.DocOneTimeCount;
                DocTotalVolumeAvailableOneTime += volume.DocOneTimeCount;
                DocTotalVolumeYearly += volume.DocYearlyCount;
                DocTotalVolumeAvailableYearly += volume.DocYearlyCount;
                ProcessTotalVolumeOneTime += volume.ProcessOneTimeCount;
                ProcessTotalVolumeAvailableOneTime += volume.ProcessOneTimeCount;
                ProcessTotalVolumeYearly += volume.ProcessYearlyCount;
                ProcessTotalVolumeAvailableYearly += volume.ProcessYearlyCount;
            }
        }

        /// <summary>
        /// At the first use in a new year the yearly volumes are available in full again.
        /// </summary>
        public void ResetYearlyVolumes()
        {
            if (LastYearlyReset.Year != DateTime.Now.Year)
            {
                DocTotalVolumeAvailableYearly = DocTotalVolumeYearly;
                ProcessTotalVolumeAvailableYearly = ProcessTotalVolumeYearly;
                LastYearlyReset = DateTime.Now;
            }
        }

        /// <summary>
        /// Counts documents and processes against the yearly volume first, then the one-time volume.
        /// False when a volume does not suffice (unless unlimited). The day's counts are kept in CountersImport.
        /// </summary>
        public bool IncrementVolume(int docs, int processes)
        {
            var result = true;
            var usage = CountersImport.FirstOrDefault(p => p.Date == DateTime.Now.ToString("yyyy-MM-dd"));
            if (usage == null)
            {
                usage = new Usage { Date = DateTime.Now.ToString("yyyy-MM-dd") };
                CountersImport.Add(usage);
            }

            var fromYearly = 0;
            if (!DocUnlimited)
            {
                var yearly = DocTotalVolumeAvailableYearly;
                var oneTime = DocTotalVolumeAvailableOneTime;
                result &= Consume(ref yearly, ref oneTime, docs, out fromYearly);
                DocTotalVolumeAvailableYearly = yearly;
                DocTotalVolumeAvailableOneTime = oneTime;
            }

            usage.DocCountYearlyStats += fromYearly;
            usage.DocCountOneTime += docs - fromYearly;

            fromYearly = 0;
            if (!ProcessUnlimited)
            {
                var yearly = ProcessTotalVolumeAvailableYearly;
                var oneTime = ProcessTotalVolumeAvailableOneTime;
                result &= Consume(ref yearly, ref oneTime, processes, out fromYearly);
                ProcessTotalVolumeAvailableYearly = yearly;
                ProcessTotalVolumeAvailableOneTime = oneTime;
            }

            usage.ProcessCountYearlyStats += fromYearly;
            usage.ProcessCountOneTime += processes - fromYearly;
            return result;
        }

        private static bool Consume(ref int yearly, ref int oneTime, int count, out int fromYearly)
        {
            fromYearly = Math.Min(Math.Max(yearly, 0), count);
            yearly -= fromYearly;
            oneTime -= count - fromYearly;
            return oneTime >= 0;
        }

        /// <summary>
        /// Add-ons that are licensed but cannot be used on this station.
        /// </summary>
        public List<ValidateResult> CheckAddons()
        {
            var results = new List<ValidateResult>();
            if (Addons != null && Addons.Contains(Common.Addons.KofaxCapture) && !OperatingSystem.IsWindows())
            {
                results.Add(new ValidateResult("Kofax Capture add-on is licensed but not available on this platform", ValidateResult.Weights.Warning, ValidateResult.ObjectTypes.Configuration, null));
            }

            return results;
        }
    }

    /// <summary>
    /// The documents and processes counted on one day, against the one-time and the yearly volume.
    /// </summary>
    [Serializable]
    public sealed class Usage
    {
        /// <summary>
        /// The day, as yyyy-MM-dd.
        /// </summary>
        public string Date { get; set; }

        public int DocCountOneTime { get; set; }

        public int DocCountYearlyStats { get; set; }

        public int ProcessCountOneTime { get; set; }

        public int ProcessCountYearlyStats { get; set; }
    }
}
