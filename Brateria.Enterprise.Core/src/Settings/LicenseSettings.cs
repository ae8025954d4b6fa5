/*
 * Keeps the licensing part of the configuration and tracks how much licensed document volume is
 * used against an encrypted license file on disk. Instance properties hold warning and report
 * settings that SaveToXml and LoadFromXml write and read. Static properties hold the loaded
 * License, its servers and addons, and are shared by every instance in the process. Document
 * counts build up in memory through IncrementDocVolumeCounter and are written back by
 * UpdateLicenseFile. Every change to the file goes through one cycle: take a ".lck" lock file,
 * decrypt, deserialize, validate, change, serialize, encrypt and write, retrying while the lock is
 * held elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Xml.XPath;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Exceptions;
using System.Xml.Serialization;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;

#pragma warning disable

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// Holds volume counts, unlimited flags and dates as plain properties, with no logic of its
    /// own.
    /// </summary>
    public sealed class LicenseVolume
    {
        public DateTime CreationDate { get; set; }
        public DateTime ActivationDate { get; set; }
        public int DocOneTimeCount { get; set; }
        public int DocYearlyCount { get; set; }
        public int ProcessOneTimeCount { get; set; }
        public int ProcessYearlyCount { get; set; }
        public bool IsProcessUnlimited { get; set; }
        public bool IsDocUnlimited { get; set; }
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Describes one server entry from the license; LoadLicenseServers fills Servers with these and
    /// Validate matches report services against Name.
    /// </summary>
    public sealed class LicensedServer
    {
        public DateTime CreationDate { get; set; }
        public DateTime ActivationDate { get; set; }
        public DateTime LastUsedDate { get; set; }
        public DateTime ResetPending { get; set; }
        public string Name { get; set; }
        public List<LicenseNetworkInterface> NetworkInterfaces { get; set; }
        public Guid ServerId { get; set; }
        public string WindowsName { get; set; }
    }

    public class LicenseNetworkInterface
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IpV4Address { get; set; }
        public string IpV6Address { get; set; }
        public string MacAddress { get; set; }
    }

    /// <summary>
    /// Pairs a License with the time it was activated; the parameterless constructor allows
    /// serializers to create it empty.
    /// </summary>
    public class AddedLicense
    {
        public DateTime ActivationDate { get; set; }
        public License License { get; set; }

        public AddedLicense()
        {

        }

        public AddedLicense(DateTime dt, License lic)
        {
            License = lic;
            ActivationDate = dt;
        }
    }

    /// <summary>
    /// Carries the host, network interface and station data gathered for a license request; it is
    /// only a property holder.
    /// </summary>
    public class LicenseRequest
    {
        public DateTime CreationDate { get; set; }

        public string ServerHostName { get; set; }
        public List<LicenseNetworkInterface> NetworkInterfaces { get; set; }

        public string KcStationId { get; set; }

        public string WindowsName { get; set; }
    }

    /// <summary>
    /// Marked Serializable and implements IValidate and IMigrate; instance state is per
    /// configuration, while the License, server and addon fields are static and shared by all
    /// instances.
    /// </summary>
    [Serializable]
    public sealed class LicenseSettings : IValidate, IMigrate
    {
        #region Private properties

        /// <summary>
        /// Backing field for ActivatedLicenseFile; LoadLicenseServers reads this field directly
        /// rather than the property.
        /// </summary>
        private string _activatedLicenseFile;

        /// <summary>
        /// Documents counted in memory since the last sync with the file; reset to 0 whenever
        /// IncrementVolumeCounterFile(int, int) succeeds.
        /// </summary>
        private int DocUsedCnt { get; set; }
        /// <summary>
        /// Total document volume left (one-time plus yearly) as read at the last sync; the
        /// in-memory limit checks compare DocUsedCnt against this.
        /// </summary>
        private int DocInitCnt { get; set; }
        /// <summary>
        /// False until IncrementVolumeCounterFile(int, int) has read the file once;
        /// IncrementDocVolumeCounter and CheckLicenseVolume use it to trigger that first read
        /// lazily.
        /// </summary>
        private bool DocInitCntInitialized { get; set; }
        private int ProcessUsedCnt { get; set; }
        /// <summary>
        /// Total process volume left at the last sync, read from the file together with DocInitCnt.
        /// </summary>
        private int ProcessInitCnt { get; set; }
        private bool ProcessInitCntInitialized { get; set; }

        #endregion

        #region Public properties

        [ConfigurationHelp("Path of the activated Brateria license file used by this configuration.")]
        public string ActivatedLicenseFile
        {
            get
            {
                return _activatedLicenseFile;
            }
            // Every assignment is also copied into the static ActivatedLicenseFileStatic, so the
            // last path set on any instance is visible process-wide.
            set
            {
                _activatedLicenseFile = value;
                ActivatedLicenseFileStatic = value;
            }
        }

        /// <summary>
        /// Shared copy of the most recent ActivatedLicenseFile value; when several instances exist,
        /// it holds the value written last.
        /// </summary>
        public static string ActivatedLicenseFileStatic { get; set; }

        [ConfigurationHelp("Sends a warning when the remaining licensed volume falls below WarningRemainingVolumePercentage.")]
        public bool SendEmailOnRemainingVolumePercentage { get; set; }

        [ConfigurationHelp("Remaining licensed-volume percentage at which a warning is sent.", DependsOn = nameof(SendEmailOnRemainingVolumePercentage), Unit = "percent")]
        public int WarningRemainingVolumePercentage { get; set; }
        [ConfigurationHelp("One-time remaining document-volume threshold used for license warnings.", Unit = "documents")]
        public int DocWarningRemainingVolumeOneTime { get; set; }

        [ConfigurationHelp("One-time remaining process-volume threshold used for license warnings.", Unit = "processes")]
        public int ProcessWarningRemainingVolumeOneTime { get; set; }

        [ConfigurationHelp("Recipient address for remaining-volume warnings.", Example = "licensing@example.com")]
        public string OutgoingMailWarningTo { get; set; }


        [ConfigurationHelp("Recipient address for generated license reports.", Example = "licensing@example.com")]
        public string LicenseReportMailTo { get; set; }

        [ConfigurationHelp("Folder in which generated license reports are archived.")]
        public string LicenseReportArchivePath { get; set; }

        [ConfigurationHelp("Service identifier used when generating or routing license reports.")]
        public string LicenseReportService { get; set; }

        /// <summary>
        /// Set by LoadLicense and by the document-process overload of IncrementVolumeCounterFile;
        /// the volume checks read its DocUnlimited and ProcessUnlimited flags.
        /// </summary>
        public static License License { get; private set; }

        /// <summary>
        /// Replaced with an empty list by every constructor call and with the license's list by
        /// LoadLicenseServers; Validate checks report services against it.
        /// </summary>
        public static List<LicensedServer> Servers { get; set; }
        public static List<Addons> StaticAddons { get; set; }

        /// <summary>
        /// LoadLicense reads the file only while this is Guid.Empty, so once it holds a non-empty
        /// value later LoadLicense calls do nothing.
        /// </summary>
        public static Guid ServerId { get; set; }
        public static string ServerName { get; set; }
        public static LicensedServer Server { get; set; }

        [ConfigurationHelp("Runtime-loaded HTML template used for remaining-license-volume warnings.")]
        public string LicenseWarning
        {
            // Reads the template from the Notifications folder next to the assembly on every
            // access, so any file error surfaces from the getter.
            get
            {
                string strNotificationFolder = Path.Combine(Importer.GetAssemblyDirectory(), "Notifications");
                return File.ReadAllText(Path.Combine(strNotificationFolder, @"BodyLicenseWarning.html"));
            }
        }

        /// <summary>
        /// Server names that SaveToXml joins with ';' and LoadFromXml splits back.
        /// </summary>
        public static List<string> StoredServerList { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Because Servers and StoredServerList are static, constructing any instance clears the
        /// shared lists for the whole process; the empty strings make the first XML save write
        /// empty elements rather than nulls.
        /// </summary>
        public LicenseSettings()
        {
            Servers = new List<LicensedServer>();
            StoredServerList = new List<string>();
            OutgoingMailWarningTo = "";
            ActivatedLicenseFile = "";
        }

        #endregion

        #region Xml methods

        /// <summary>
        /// Builds a "LicenseSettings" element with one child per setting; the child names must
        /// match the keys LoadFromXml reads. The static license data is not saved.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            // settings
            XmlElement xnMain = xml.CreateElement("LicenseSettings");
            XmlElement xn = xml.CreateElement("ActivatedLicenseFile");
            xn.InnerText = ActivatedLicenseFile;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("SendEmailOnRemainingVolumePercentage");
            xn.InnerText = SendEmailOnRemainingVolumePercentage.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("WarningRemainingVolumePercentage");
            xn.InnerText = WarningRemainingVolumePercentage.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("DocWarningRemainingVolumeOneTime");
            xn.InnerText = DocWarningRemainingVolumeOneTime.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ProcessWarningRemainingVolumeOneTime");
            xn.InnerText = ProcessWarningRemainingVolumeOneTime.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("OutgoingMailWarningTo");
            xn.InnerText = OutgoingMailWarningTo;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("LicenseReportArchivePath");
            xn.InnerText = LicenseReportArchivePath;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("LicenseReportMailTo");
            xn.InnerText = LicenseReportMailTo;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("StoredServerList");
            // A list of "SRV1" and "SRV2" becomes "SRV1;SRV2"; an empty list becomes an empty
            // string.
            xn.InnerText = String.Join(";", StoredServerList);
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("LicenseReportService");
            xn.InnerText = LicenseReportService;
            xnMain.AppendChild(xn);

            return xnMain;
        }

        #nullable enable
        /// <summary>
        /// Expects the parent node of the element SaveToXml produced, since it first selects the
        /// "LicenseSettings" child; returns this instance so calls can be chained.
        /// </summary>
        public LicenseSettings LoadFromXml(XmlNode xnMain, bool optional = false)
        {
            XmlNode? xn = xnMain.SelectSingleNode("LicenseSettings");

            ActivatedLicenseFile = SettingsLoader.LoadString(xn, "ActivatedLicenseFile", optional);

            SendEmailOnRemainingVolumePercentage = SettingsLoader.LoadBoolean(xn, "SendEmailOnRemainingVolumePercentage", optional);
            WarningRemainingVolumePercentage = SettingsLoader.LoadInteger(xn, "WarningRemainingVolumePercentage", optional);

            DocWarningRemainingVolumeOneTime = SettingsLoader.LoadInteger(xn, "DocWarningRemainingVolumeOneTime", optional);
            ProcessWarningRemainingVolumeOneTime = SettingsLoader.LoadInteger(xn, "ProcessWarningRemainingVolumeOneTime", optional);
            OutgoingMailWarningTo = SettingsLoader.LoadString(xn, "OutgoingMailWarningTo", optional);

            LicenseReportArchivePath = SettingsLoader.LoadString(xn, "LicenseReportArchivePath", optional);
            LicenseReportMailTo = SettingsLoader.LoadString(xn, "LicenseReportMailTo", optional);
            LicenseReportService = SettingsLoader.LoadString(xn, "LicenseReportService", optional);

            // The list is replaced only when the stored text is not blank. For an empty element
            // the current list stays as it is, so the ';' split never yields a single empty entry.
            // Example: "SRV1;SRV2" becomes a two-item list.
            if (!String.IsNullOrWhiteSpace(SettingsLoader.LoadString(xn, "StoredServerList", optional)))
            {
                StoredServerList = SettingsLoader.LoadString(xn, "StoredServerList", optional).Split(';').ToList();
            }

            return this;
        }
        #nullable disable

        #endregion

        #region Public methods

        /// <summary>
        /// Records stepDoc more documents in memory and throws OutOfVolumeException once the cached
        /// limits are passed. The file is not written here; UpdateLicenseFile persists the running
        /// total later.
        /// </summary>
        public bool IncrementDocVolumeCounter(int stepDoc = 0, BaseDocumentProcess docProcess = null)
        {
            // The first call reads the file with zero steps. This only loads DocInitCnt and
            // ProcessInitCnt and marks them initialized, without using any volume.
            if (!DocInitCntInitialized)
            {
                IncrementVolumeCounterFile(0, 0);
            }

            // Runs before the limit check, so the count that exceeds the limit is still added to
            // DocUsedCnt and to the process's DocLicenseCount.
            DocUsedCnt += stepDoc;

            if (docProcess != null)
            {
                docProcess.DocLicenseCount += stepDoc;
            }
            // Example: with DocInitCnt 150 and DocUsedCnt 151 after this step, 150 - 151 = -1 < 0,
            // so a license without unlimited documents throws.
            if (DocInitCnt - DocUsedCnt < 0 && !License.DocUnlimited)
            {
                throw new OutOfVolumeException();
            }
            // This checks the cached process volume minus one and does not depend on stepDoc. With
            // ProcessInitCnt 0 and no unlimited processes, every call throws.
            if (ProcessInitCnt - 1 < 0 && !License.ProcessUnlimited)
            {
                throw new OutOfVolumeException();
            }

            return true;
        }

        /// <summary>
        /// Writes the in-memory document and process counts to the license file and throws
        /// OutOfVolumeException when the file reports no volume left. A successful write also
        /// resets the in-memory counts to zero.
        /// </summary>
        public void UpdateLicenseFile()
        {
            // When nothing has been counted, the file is neither locked nor rewritten.
            if (DocUsedCnt > 0 || ProcessUsedCnt > 0)
            {
                if (!IncrementVolumeCounterFile(DocUsedCnt, ProcessUsedCnt))
                {
                    throw new OutOfVolumeException();
                }
            }
        }

        /// <summary>
        /// Increments the doc and process volumes used in this file by the specified amount
        /// </summary>
        /// <param name="step">Amount to be incremented with</param>
        /// <param name="stepProcess">Relevant for workflow processes. Amount of processes to be incremented with</param>
        /// <returns>True if license update is completed successfully</returns>
        private bool IncrementVolumeCounterFile(int step, int stepProcess)
        {
            // Returns true when the license file does not exist. In that case the cached counters
            // and the initialized flag stay unchanged.
            string fileName = ActivatedLicenseFile;
            bool isValid = true;

            if (File.Exists(fileName))
            {
                bool IsSuccesfull = false;
                // Repeats only after lock contention; any other failure leaves the loop by an
                // exception.
                while (!IsSuccesfull)
                {
                    try
                    {
                        // CreateNew fails when the ".lck" file already exists, which makes it act
                        // as a cross-process lock, and DeleteOnClose removes it when the stream is
                        // disposed.
                        using (FileStream fs = new FileStream(fileName + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            RsaEncryptor rsa = new RsaEncryptor();
                            // The file is stored encrypted and is decrypted with RsaEncryptor
                            // before XmlSerializer turns it into a License.
                            string fileContents = rsa.Decrypt(ReadLicenseFileExclusive(fileName));

                            XmlSerializer xser = new XmlSerializer(typeof(License));
                            License lic = null;
                            using (var reader = new StringReader(fileContents))
                            {
                                lic = xser.Deserialize(reader) as License;
                            }
                            (bool valid, DateTime? expirationDate) = lic.Validate();
                            // An invalid license stops everything with InvalidLicenseException,
                            // which the handler below rethrows rather than retrying.
                            if (valid == false)
                            {
                                throw new InvalidLicenseException("Invalid license file");
                            }

                            // Yearly volumes are reset before the increment, so usage is charged
                            // against the refreshed yearly amounts.
                            lic.ResetYearlyVolumes();

                            // A false result only marks the return value; the license, whatever
                            // its state after IncrementVolume, is still written back below.
                            if (lic.IncrementVolume(step, stepProcess) == false)
                            {
                                isValid = false;
                            }

                            // Flags the result when both one-time and yearly document volumes are
                            // used up and the license is not unlimited, even if the increment
                            // itself succeeded.
                            if (lic.DocTotalVolumeAvailableOneTime <= 0 && lic.DocTotalVolumeAvailableYearly <= 0
                                && lic.DocUnlimited == false)
                            {
                                isValid = false;
                            }

                            // The new in-memory limit is one-time plus yearly volume after this
                            // increment. Example: 100 one-time plus 50 yearly gives DocInitCnt
                            // 150.
                            DocInitCnt = lic.DocTotalVolumeAvailableOneTime + lic.DocTotalVolumeAvailableYearly;
                            ProcessInitCnt = lic.ProcessTotalVolumeAvailableOneTime + lic.ProcessTotalVolumeAvailableYearly;
                            // The used counts are now included in the file, so clearing them keeps
                            // them from being charged a second time by the next UpdateLicenseFile.
                            DocUsedCnt = 0;
                            ProcessUsedCnt = 0;
                            DocInitCntInitialized = true;

                            var xmlDoc = new XmlSerializer(typeof(License));
                            var sw = new StringWriter();
                            xmlDoc.Serialize(sw, lic);
                            string output = sw.ToString();

                            // The updated license is serialized and encrypted back over the
                            // original file while the lock is still held.
                            WriteLicenseFileExclusive(fileName, rsa.Encrypt(output));
                            IsSuccesfull = true;
                        }
                    }
                    catch (InvalidLicenseException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Lock contention is recognised from the exception message text. The
                        // method then waits 300 ms, tries to remove the lock file and loops again.
                        if (ex.Message.Contains("being used by another process") || ex.Message.Contains("already exists") || (ex.Message.ToLower().Contains(".lic.lck")))
                        {
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                File.Delete(fileName + ".lck");
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        // Also runs after a successful pass and after rethrown errors, removing a
                        // leftover ".lck" file; a failed delete is ignored.
                        try
                        {
                            if (File.Exists(fileName + ".lck"))
                            {
                                File.Delete(fileName + ".lck");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Charges pages from one document process straight to the file rather than to the
        /// in-memory counters. It publishes the updated license in the static License and does not
        /// change DocInitCnt or DocUsedCnt.
        /// </summary>
        internal bool IncrementVolumeCounterFile(BaseDocumentProcess docProcess)
        {
            string fileName = ActivatedLicenseFile;
            bool isValid = true;

            if (File.Exists(fileName))
            {
                bool IsSuccesfull = false;
                while (!IsSuccesfull)
                {
                    try
                    {
                        using (FileStream fs = new FileStream(fileName + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            RsaEncryptor rsa = new RsaEncryptor();
                            string fileContents = rsa.Decrypt(ReadLicenseFileExclusive(fileName));

                            XmlSerializer xser = new XmlSerializer(typeof(License));
                            License lic = null;
                            using (var reader = new StringReader(fileContents))
                            {
                                lic = xser.Deserialize(reader) as License;
                            }
                            (bool valid, DateTime? expirationDate) = lic.Validate();
                            if (valid == false)
                            {
                                throw new InvalidLicenseException("Invalid license file");
                            }
                            try
                            {
                                lic.ResetYearlyVolumes();

                                if (docProcess != null)
                                {
                                    // Only the pages not charged yet are added. Example:
                                    // AnoPageLicenseCount 12 with PageLicenseCountRemoved 5
                                    // charges 7.
                                    if (lic.IncrementVolume(docProcess.AnoPageLicenseCount - docProcess.PageLicenseCountRemoved, 0) == false)
                                    {
                                        isValid = false;
                                    }

                                    // Records that everything counted so far has been charged, so
                                    // a repeated call for the same process charges 0.
                                    docProcess.PageLicenseCountRemoved = docProcess.AnoPageLicenseCount;
                                }

                                if (lic.DocTotalVolumeAvailableOneTime <= 0 && lic.DocTotalVolumeAvailableYearly <= 0
                                    && lic.DocUnlimited == false)
                                {
                                    isValid = false;
                                }

                                var xmlDoc = new XmlSerializer(typeof(License));
                                var sw = new StringWriter();
                                xmlDoc.Serialize(sw, lic);
                                string output = sw.ToString();

                                WriteLicenseFileExclusive(fileName, rsa.Encrypt(output));
                                IsSuccesfull = true;
                            }
                            catch (Exception)
                            {
                                //validate on exception, since IncrementVolume() may already have changed DocTotalVolumeAvailableOneTime
                                lic.Validate();
                                throw;
                            }
                            // Runs only after the write has succeeded, because a failure rethrows
                            // from the catch above.
                            License = lic;
                        }
                    }
                    catch (InvalidLicenseException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("being used by another process") || ex.Message.Contains("already exists") || (ex.Message.ToLower().Contains(".lic.lck")))
                        {
                            System.Threading.Thread.Sleep(300);

                            try
                            {
                                File.Delete(fileName + ".lck");
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (File.Exists(fileName + ".lck"))
                            {
                                File.Delete(fileName + ".lck");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Stamps the time of the last warning into the license file using the same lock, decrypt,
        /// validate and write cycle. It returns true in every case that ends without an exception,
        /// including a missing file.
        /// </summary>
        internal bool SetLastLicenseWarningSent()
        {
            string fileName = ActivatedLicenseFile;

            if (File.Exists(fileName))
            {
                bool IsSuccesfull = false;
                while (!IsSuccesfull)
                {
                    try
                    {
                        using (FileStream fs = new FileStream(fileName + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            RsaEncryptor rsa = new RsaEncryptor();
                            string fileContents = rsa.Decrypt(ReadLicenseFileExclusive(fileName));

                            XmlSerializer xser = new XmlSerializer(typeof(License));
                            License lic = null;
                            using (var reader = new StringReader(fileContents))
                            {
                                lic = xser.Deserialize(reader) as License;
                            }
                            (bool valid, DateTime? expirationDate) = lic.Validate();
                            if (valid == false)
                            {
                                throw new InvalidLicenseException("Invalid license file");
                            }

                            // Uses local time from DateTime.Now.
                            lic.LastLicenseWarningSent = DateTime.Now;

                            var xmlDoc = new XmlSerializer(typeof(License));
                            var sw = new StringWriter();
                            xmlDoc.Serialize(sw, lic);
                            string output = sw.ToString();

                            WriteLicenseFileExclusive(fileName, rsa.Encrypt(output));
                            IsSuccesfull = true;
                        }
                    }
                    catch (InvalidLicenseException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Retries on only two message texts; any other error, including one that
                        // mentions the lock file name, is rethrown.
                        if (ex.Message.Contains("being used by another process") || ex.Message.Contains("already exists"))
                        {
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                File.Delete(fileName + ".lck");
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same cycle as SetLastLicenseWarningSent, but stamps the time of the last report.
        /// </summary>
        internal bool SetLastLicenseReportSent()
        {
            string fileName = ActivatedLicenseFile;

            if (File.Exists(fileName))
            {
                bool IsSuccesfull = false;
                while (!IsSuccesfull)
                {
                    try
                    {
                        using (FileStream fs = new FileStream(fileName + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            RsaEncryptor rsa = new RsaEncryptor();
                            string fileContents = rsa.Decrypt(ReadLicenseFileExclusive(fileName));

                            XmlSerializer xser = new XmlSerializer(typeof(License));
                            License lic = null;
                            using (var reader = new StringReader(fileContents))
                            {
                                lic = xser.Deserialize(reader) as License;
                            }
                            (bool valid, DateTime? expirationDate) = lic.Validate();
                            if (valid == false)
                            {
                                throw new InvalidLicenseException("Invalid license file");
                            }

                            lic.LastLicenseReportSent = DateTime.Now;

                            var xmlDoc = new XmlSerializer(typeof(License));
                            var sw = new StringWriter();
                            xmlDoc.Serialize(sw, lic);
                            string output = sw.ToString();

                            WriteLicenseFileExclusive(fileName, rsa.Encrypt(output));
                            IsSuccesfull = true;
                        }
                    }
                    catch (InvalidLicenseException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("being used by another process") || ex.Message.Contains("already exists"))
                        {
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                File.Delete(fileName + ".lck");
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads and decrypts the license without taking the ".lck" lock and without validating it.
        /// Any failure, such as a missing file or a decrypt error, returns null rather than
        /// throwing.
        /// </summary>
        public List<Addons> GetLicenseAddons()
        {
            try
            {
                RsaEncryptor rsa = new RsaEncryptor();
                string fileContents = rsa.Decrypt(ReadLicenseFileExclusive(ActivatedLicenseFile));

                XmlSerializer xser = new XmlSerializer(typeof(License));
                License lic = null;
                using (var reader = new StringReader(fileContents))
                {
                    lic = xser.Deserialize(reader) as License;
                }
                return lic.Addons;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads and validates the license once per process and publishes its server identity,
        /// addons and the License object in static properties for all instances.
        /// </summary>
        public void LoadLicense()
        {
            string fileName = ActivatedLicenseFile;
            // The file is read only while no server id is known and the file exists; otherwise the
            // static fields keep their current values.
            if (ServerId == Guid.Empty && File.Exists(fileName))
            {
                bool IsSuccesfull = false;
                while (!IsSuccesfull)
                {
                    try
                    {
                        // Reads without creating the ".lck" file, but the retry path below still
                        // waits and deletes a lock file when the read reports contention.
                        RsaEncryptor rsa = new RsaEncryptor();
                        string fileContents = rsa.Decrypt(ReadLicenseFileExclusive(fileName));

                        XmlSerializer xser = new XmlSerializer(typeof(License));
                        License lic = null;
                        using (var reader = new StringReader(fileContents))
                        {
                            lic = xser.Deserialize(reader) as License;
                        }

                        (bool valid, DateTime? expirationDate) = lic.Validate();
                        if (valid == false)
                        {
                            throw new InvalidLicenseException("Invalid license file");
                        }
                        // All statics are set only after validation passes, so an invalid file
                        // leaves the previous values in place.
                        ServerId = lic.CurrentServerId;
                        ServerName = lic.CurrentServerName;
                        Server = lic.CurrentServer;
                        StaticAddons = lic.Addons;
                        License = lic;
                        IsSuccesfull = true;
                    }
                    catch (InvalidLicenseException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("being used by another process") || ex.Message.Contains("already exists"))
                        {
                            System.Threading.Thread.Sleep(300);
                            try
                            {
                                File.Delete(fileName + ".lck");
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether document volume remains, based on the cached counts and not on a fresh
        /// read of the file.
        /// </summary>
        public bool CheckLicenseVolume()
        {
            if (!this.DocInitCntInitialized)
            {
                IncrementVolumeCounterFile(0, 0);
            }

            // Example: DocInitCnt 150 with DocUsedCnt 150 gives 0, which is not greater than 0, so
            // the result is false unless documents are unlimited.
            if (this.DocInitCnt - this.DocUsedCnt > 0 || License.DocUnlimited)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects every problem found instead of stopping at the first, so one call can return
        /// several results; parentIds is not read.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds = null)
        {
            var output = new List<ValidateResult>();

            if (string.IsNullOrEmpty(this.ActivatedLicenseFile))
            {
                output.Add(new ValidateResult("License file not set"));
            }
            else if (!File.Exists(this.ActivatedLicenseFile))
            {
                output.Add(new ValidateResult("License file '" + this.ActivatedLicenseFile + "' does not exist"));
            }
            // Warnings need at least one trigger: with all three thresholds at zero, no threshold
            // is set.
            if (this.SendEmailOnRemainingVolumePercentage
                && this.WarningRemainingVolumePercentage == 0
                && this.DocWarningRemainingVolumeOneTime == 0
                && this.ProcessWarningRemainingVolumeOneTime == 0
            )
            {
                output.Add(new ValidateResult("Warning on remaining volume % is active, but no trigger % is selected"));
            }

            if (SendEmailOnRemainingVolumePercentage)
            {
                RegexUtilities regex = new RegexUtilities();
                if (regex.IsValidEmail(OutgoingMailWarningTo) == false)
                {
                    output.Add(new ValidateResult("Email To '" + OutgoingMailWarningTo + "' does not contain a valid email"));
                }

                // A missing profile and a default profile both count as not configured, because
                // null falls back to true.
                SettingsProfile outgoingMailErrorProfile = CoreSettings.MainErrorHandlingSettings.OutgoingMailSettingsError as SettingsProfile;
                if (outgoingMailErrorProfile?.IsDefault ?? true)
                {
                    output.Add(new ValidateResult("License warning notification requires outgoing mail settings profile to be set on configuration error handling settings"));
                }
            }

            if (!string.IsNullOrEmpty(LicenseReportMailTo))
            {
                RegexUtilities regex = new RegexUtilities();
                if (regex.IsValidEmail(LicenseReportMailTo) == false)
                {
                    output.Add(new ValidateResult("License report email To '" + LicenseReportMailTo + "' does not contain a valid email"));
                }

                SettingsProfile outgoingMailErrorProfile = CoreSettings.MainErrorHandlingSettings.OutgoingMailSettingsError as SettingsProfile;
                if (outgoingMailErrorProfile?.IsDefault ?? true)
                {
                    output.Add(new ValidateResult("License report email requires outgoing mail settings profile to be set on configuration error handling settings"));
                }
            }

            if (!string.IsNullOrEmpty(LicenseReportArchivePath) && !Directory.Exists(LicenseReportArchivePath))
            {
                output.Add(new ValidateResult("License report archive path '" + LicenseReportArchivePath + "' does not exist"));
            }

            // The report service is checked only when a report is mailed or archived.
            if (!string.IsNullOrEmpty(LicenseReportMailTo) || !string.IsNullOrEmpty(LicenseReportArchivePath))
            {
                if (string.IsNullOrWhiteSpace(LicenseReportService))
                {
                    output.Add(new ValidateResult("License report generation service not set"));
                }
                else if (Servers != null && Servers.Any() && !Servers.Any(p => p.Name.Equals(this.LicenseReportService.Split('[')[0])))
                {
                    output.Add(new ValidateResult("Service '" + LicenseReportService + "' is not available in the activated license"));
                }
            }

            // These checks run only after the addons were loaded through LoadLicense; they return
            // warnings rather than errors.
            if (StaticAddons != null)
            {
                // Looks for non-default OCR profiles that use the engine this addon covers.
                if (!StaticAddons.Contains(Addons.AbbyyBase))
                {
                    // Abbyy recognition settings profiles
                    if (ProfilesCollection.OcrSettingsProfiles.Any(p => !p.IsDefault && (p as OcrSettings).OcrEngineType == OcrEngineTypes.Abbyy))
                        output.Add(new ValidateResult("Use of Abbyy recognition profiles, require the Abbyy addon license", ValidateResult.Weights.Warning, ValidateResult.ObjectTypes.License));
                }

                // Abbyy recognition settings profiles
                if (!StaticAddons.Contains(Addons.AbbyyBase))
                {
                    // Repeats the same addon condition for barcode profiles, so a configuration
                    // can receive two separate warnings.
                    if (ProfilesCollection.BarcodeSettingsProfiles.Any(p => !p.IsDefault && (p as BarcodeSettings).BarcodeEngineType == BarcodeEngineTypes.AbbyyReader))
                        output.Add(new ValidateResult("Use of Abbyy recognition profiles, require the Abbyy addon license", ValidateResult.Weights.Warning, ValidateResult.ObjectTypes.License));
                }
            }

            return output;
        }

        /// <summary>
        /// Reads the whole file as text using File.ReadAllText.
        /// </summary>
        public static string ReadLicenseFileExclusive(string fileName)
        {
            return File.ReadAllText(fileName);
        }

        /// <summary>
        /// Overwrites the whole file using File.WriteAllText.
        /// </summary>
        public static void WriteLicenseFileExclusive(string fileName, string contents)
        {
            File.WriteAllText(fileName, contents);
        }

        #endregion

        /// <summary>
        /// The path is migrated first, so LoadLicenseServers reads the servers from the migrated
        /// location before the email address is migrated.
        /// </summary>
        public void Migrate(ConfigMigration migration)
        {
            ActivatedLicenseFile = migration.Migrate(ActivatedLicenseFile, MigrationProperties.MigrateFolderPath, addIfMissing: false);
            LoadLicenseServers();
            OutgoingMailWarningTo = migration.Migrate(OutgoingMailWarningTo, MigrationProperties.MigrateEmail, addIfMissing: false);
        }

        /// <summary>
        /// Refreshes the static Servers list from the license file without taking the lock and
        /// without validating. It does nothing when the file does not exist.
        /// </summary>
        private void LoadLicenseServers()
        {
            if (!File.Exists(_activatedLicenseFile))
            {
                return;
            }
            RsaEncryptor rsa = new RsaEncryptor();
            string fileContents = rsa.Decrypt(ReadLicenseFileExclusive(_activatedLicenseFile));

            XmlSerializer xser = new XmlSerializer(typeof(License));
            License lic = null;
            using (var reader = new StringReader(fileContents))
            {
                lic = xser.Deserialize(reader) as License;
            }

            // Replaces the shared list for every instance, including the empty list the
            // constructor set.
            Servers = lic.Servers;
        }
    }
}
