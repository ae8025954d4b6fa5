/*
 * Backs the license node of a tree view. It loads a license file encrypted by RsaEncryptor and
 * stored as XML, merges addon licenses into the active one, builds a license request from this
 * machine's network interfaces, and groups usage counters for charts. Loading starts in
 * RefreshLicenseFile, which clears the static LicenseCached. LoadLicenseInformation then decrypts
 * and deserializes the file and publishes servers, addons and server name to static
 * LicenseSettings members, and RefreshLicenseInfo fills the volume list. ComposeLicenseStatistics
 * later filters and groups that list into the detail lists the charts bind to. Warning and report
 * options read and write straight through to the injected CoreSettings.
 */
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels
{
    /// <summary>
    /// View model for the license node. It passes itself to DetailsVm, which receives the load
    /// status text and refresh calls from the loading methods below.
    /// </summary>
    public class LicenseViewModel : TreeViewHeaderViewModel
    {
        /// <summary>
        /// Injected settings. Every warning, report and file property below reads and writes
        /// through _settings.LicenseSettings, so edits land directly in this object.
        /// </summary>
        private readonly CoreSettings _settings;
        /// <summary>
        /// Flat list of volumes per period and per type, built by RefreshLicenseInfo.
        /// ComposeLicenseStatistics filters it, so a license must have been loaded before charts
        /// are requested.
        /// </summary>
        private List<LicenseGraphicVolumeModel> _licenseVolumes;
        /// <summary>
        /// Main chart data. It holds the Mail-type sums in the Total view, and the grouped bars in
        /// the Type and Usage views.
        /// </summary>
        private List<LicenseGraphicVolumeModel> _licenseVolumeDetails;
        /// <summary>
        /// Second series, used only by the Total view: per-period sums of every type other than
        /// Mail.
        /// </summary>
        private List<LicenseGraphicVolumeModel> _licenseVolumeDetails2;
        private string _selectedLicenseGraphic;
        /// <summary>
        /// Created once and then refilled in place by LicenseReportServiceList, so bindings keep
        /// one collection instance.
        /// </summary>
        private RadObservableCollection<string> _licenseReportServiceList;
        private DelegateCommand _saveLicenseRequestFileCommand;
        private DelegateCommand _loadLicenseFileCommand;
        private DelegateCommand _refreshLicenseFileCommand;
        private DelegateCommand _generateLicenseReportCommand;
        private DelegateCommand _getGraphicsCommand;

        /// <summary>
        /// Static, so every instance shares one decoded license. RefreshLicenseFile nulls it before
        /// each load, and LoadLicenseInformation assigns it only after a non-addon file
        /// deserializes.
        /// </summary>
        public static License LicenseCached { get; set; }
        /// <summary>
        /// Report cut-off passed to the importer; it defaults to the moment this view model is
        /// created.
        /// </summary>
        public DateTime LicenseReportDate { get; set; } = DateTime.Now;

        public LicenseViewModel(CoreSettings settings, TreeViewItemViewModel parent) : base(false, Resources.LicenseView_Title, parent)
        {
            // Kept by reference, so the settings object the caller holds sees every change made
            // through this view model.
            _settings = settings;
            Icon = "/Brateria.Enterprise.Designer;component/Images/a.license.png";
            // Choices offered for the percentage warning; the chosen value itself is stored in
            // settings through SelectedRemainingVolumePercentage.
            RemainingVolumePercentages = [1, 2, 5, 10, 20, 30];
            // Absolute thresholds offered for one-time volumes; the chosen values are stored
            // through the doc and process properties below.
            RemainingVolumesOneTime = [100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000];
            DetailsVm = new LicenseDetailsViewModel(this);
        }

        public List<LicenseGraphicVolumeModel> LicenseVolumeDetails
        {
            get => _licenseVolumeDetails;
            set
            {
                _licenseVolumeDetails = value;
                OnPropertyChanged(nameof(LicenseVolumeDetails));
            }
        }

        public List<LicenseGraphicVolumeModel> LicenseVolumeDetails2
        {
            get => _licenseVolumeDetails2;
            set
            {
                _licenseVolumeDetails2 = value;
                OnPropertyChanged(nameof(LicenseVolumeDetails2));
            }
        }

        /// <summary>
        /// False only when "Usage" is selected; a null or empty selection counts as allowed.
        /// </summary>
        public bool AllowLicenseType => string.IsNullOrEmpty(SelectedLicenseGraphic) ||
                                         !SelectedLicenseGraphic.Equals("Usage");

        public bool AllowGraphic => !string.IsNullOrEmpty(SelectedLicenseGraphic);

        /// <summary>
        /// Key and description pairs of the LicenseGraphs enum for the chart picker. The switch in
        /// ComposeLicenseStatistics draws only for the exact strings "Total", "Type" and "Usage".
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> LicenseGraphics =>
            EnumHelper.GetAllValuesAndDescriptions<LicenseGraphs>();

        public LicenseDetailsViewModel DetailsVm { get; set; }
        public List<string> LicenseTypesGraphics { get; set; }

        /// <summary>
        /// Each of the three Show* properties is Visible only when the selection equals its own
        /// string, compared case-sensitively, so at most one chart shows at a time.
        /// </summary>
        public Visibility ShowTotalGraphic
        {
            get
            {
                if (string.IsNullOrEmpty(SelectedLicenseGraphic))
                {
                    return Visibility.Collapsed;
                }

                return !SelectedLicenseGraphic.Equals("Total") ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility ShowTypeGraphic
        {
            get
            {
                if (string.IsNullOrEmpty(SelectedLicenseGraphic))
                {
                    return Visibility.Collapsed;
                }

                return !SelectedLicenseGraphic.Equals("Type") ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility ShowUsageGraphic
        {
            get
            {
                if (string.IsNullOrEmpty(SelectedLicenseGraphic))
                {
                    return Visibility.Collapsed;
                }

                return !SelectedLicenseGraphic.Equals("Usage") ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string SelectedLicenseFromDate { get; set; }
        public string SelectedLicenseToDate { get; set; }
        public List<string> LicenseDatesGraphics { get; set; }

        /// <summary>
        /// Plain setter with no change notification. The Show* visibilities are re-read only when
        /// ComposeLicenseStatistics raises them after regrouping.
        /// </summary>
        public string SelectedLicenseGraphic
        {
            get => _selectedLicenseGraphic;
            set
            {
                _selectedLicenseGraphic = value;
            }
        }

        public string SelectedLicenseTypeGraphic { get; set; }

        #region LicenseFile

        /// <summary>
        /// Path of the license in use, kept in settings. LoadLicenseInformation replaces it when a
        /// different non-addon file loads, and addon merges are written into this file.
        /// </summary>
        public string ActivatedLicenseFile
        {
            get => _settings.LicenseSettings.ActivatedLicenseFile;
            set
            {
                _settings.LicenseSettings.ActivatedLicenseFile = value;
                OnPropertyChanged(nameof(ActivatedLicenseFile));
            }
        }

        #endregion

        #region Warnings

        public bool SendEmailOnRemainingVolumePercentage
        {
            get => _settings.LicenseSettings.SendEmailOnRemainingVolumePercentage;
            set
            {
                _settings.LicenseSettings.SendEmailOnRemainingVolumePercentage = value;
                OnPropertyChanged(nameof(SendEmailOnRemainingVolumePercentage));
            }
        }

        /// <summary>
        /// Constant, so the percentage warning option is always shown.
        /// </summary>
        public Visibility SendEmailOnRemainingVolumeVisibility => Visibility.Visible;

        public List<int> RemainingVolumePercentages { get; set; }

        public List<int> RemainingVolumesOneTime { get; set; }

        /// <summary>
        /// Unlike the report properties, these warning setters write to settings without raising
        /// change notification.
        /// </summary>
        public int SelectedRemainingVolumePercentage
        {
            get => _settings.LicenseSettings.WarningRemainingVolumePercentage;
            set => _settings.LicenseSettings.WarningRemainingVolumePercentage = value;
        }

        public int SelectedDocRemainingVolumeOneTime
        {
            get => _settings.LicenseSettings.DocWarningRemainingVolumeOneTime;
            set => _settings.LicenseSettings.DocWarningRemainingVolumeOneTime = value;
        }

        public int SelectedProcessRemainingVolumeOneTime
        {
            get => _settings.LicenseSettings.ProcessWarningRemainingVolumeOneTime;
            set => _settings.LicenseSettings.ProcessWarningRemainingVolumeOneTime = value;
        }

        public string OutgoingMailWarningTo
        {
            get => _settings.LicenseSettings.OutgoingMailWarningTo;
            set => _settings.LicenseSettings.OutgoingMailWarningTo = value;
        }

        #endregion

        #region Report

        public string LicenseReportArchivePath
        {
            get => _settings.LicenseSettings.LicenseReportArchivePath;
            set
            {
                _settings.LicenseSettings.LicenseReportArchivePath = value;
                OnPropertyChanged(nameof(LicenseReportArchivePath));
            }
        }

        public string LicenseReportMailTo
        {
            get => _settings.LicenseSettings.LicenseReportMailTo;
            set
            {
                _settings.LicenseSettings.LicenseReportMailTo = value;
                OnPropertyChanged(nameof(LicenseReportMailTo));
                // The report command's can-execute depends on this value, so it is re-evaluated on
                // every change.
                GenerateLicenseReportCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Derived from whether an archive path is set. Setting true stores placeholder text so the
        /// getter turns true, and setting false stores an empty string. Example: turning it on with
        /// no path stores "&lt;Enter archive folder&gt;", which makes the getter true and enables
        /// the report command.
        /// </summary>
        public bool IsLicenseReportArchive
        {
            get => !string.IsNullOrEmpty(_settings.LicenseSettings.LicenseReportArchivePath);
            set
            {
                if (!value)
                {
                    LicenseReportArchivePath = "";
                }
                else
                {
                    LicenseReportArchivePath = "<Enter archive folder>";
                }

                OnPropertyChanged(nameof(IsLicenseReportArchive));
                GenerateLicenseReportCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Same pattern as the archive flag, with "&lt;Enter email recipients&gt;" as placeholder.
        /// The command is re-evaluated through LicenseReportMailTo's setter, which this setter
        /// calls.
        /// </summary>
        public bool IsLicenseReportMail
        {
            get => !string.IsNullOrEmpty(_settings.LicenseSettings.LicenseReportMailTo);
            set
            {
                if (!value)
                {
                    LicenseReportMailTo = "";
                }
                else
                {
                    LicenseReportMailTo = "<Enter email recipients>";
                }

                OnPropertyChanged(nameof(IsLicenseReportMail));
            }
        }

        public string SelectedLicenseReportService
        {
            get => _settings.LicenseSettings.LicenseReportService;
            set
            {
                _settings.LicenseSettings.LicenseReportService = value;
                OnPropertyChanged(nameof(SelectedLicenseReportService));
            }
        }

        /// <summary>
        /// Each read clears and refills the same collection from GetAllServices, so every access
        /// queries the installed services again.
        /// </summary>
        public RadObservableCollection<string> LicenseReportServiceList
        {
            get
            {
                _licenseReportServiceList ??= [];

                _licenseReportServiceList.Clear();
                _licenseReportServiceList.AddRange(GetAllServices());
                return _licenseReportServiceList;
            }
        }

        #endregion

        public string Name => Resources.LicenseView_Title;

        /// <summary>
        /// Commands are built lazily on first read and cached in their fields, so every binding
        /// receives the same instance.
        /// </summary>
        public DelegateCommand SaveLicenseRequestFileCommand
        {
            get
            {
                _saveLicenseRequestFileCommand ??= new DelegateCommand(
                    p =>
                    {
                        SaveLicenseRequestFile();
                    }, p => true);

                return _saveLicenseRequestFileCommand;
            }
        }

        public DelegateCommand LoadLicenseFileCommand
        {
            get
            {
                _loadLicenseFileCommand ??= new DelegateCommand(
                    p =>
                    {
                        LoadLicenseFile();
                    }, p => _loadLicenseFileCommand != null);

                return _loadLicenseFileCommand;
            }
        }

        public DelegateCommand RefreshLicenseFileCommand
        {
            get
            {
                _refreshLicenseFileCommand ??= new DelegateCommand(
                    p =>
                    {
                        // A null file name makes RefreshLicenseFile reload ActivatedLicenseFile,
                        // and the flag is passed as true.
                        RefreshLicenseFile(null, true);
                    }, p => _refreshLicenseFileCommand != null);

                return _refreshLicenseFileCommand;
            }
        }

        public DelegateCommand GenerateLicenseReportCommand
        {
            get
            {
                _generateLicenseReportCommand ??= new DelegateCommand(
                    p =>
                    {
                        GenerateLicenseReport();
                    }, p => IsLicenseReportArchive || IsLicenseReportMail);

                return _generateLicenseReportCommand;
            }
        }

        public DelegateCommand GetGraphicsCommand
        {
            get
            {
                _getGraphicsCommand ??= new DelegateCommand(
                    p =>
                    {
                        ComposeLicenseStatistics();
                    }, p => _getGraphicsCommand != null);

                return _getGraphicsCommand;
            }
        }

        #region Functions

        /// <summary>
        /// Servers from the license come first with index "[1]". Each local service whose name
        /// extends "BrateriaProcessService" adds this machine's ServerName, with the text after the
        /// last '_' as index. For example, "BrateriaProcessService_3" gives ServerName + "[3]".
        /// With no '_', the whole service name becomes the index.
        /// </summary>
        private List<string> GetAllServices()
        {
            List<string> result = [];

            foreach (var server in LicenseSettings.Servers)
            {
                result.Add(server.Name + "[1]");
            }

            ServiceController[] allServices = ServiceController.GetServices();
            string serviceName = "BrateriaProcessService";

            foreach (ServiceController service in allServices)
            {
                // Requires a name longer than the prefix, so a service named exactly
                // "BrateriaProcessService" is skipped and only suffixed instances count.
                if (service.ServiceName.StartsWith(serviceName) && service.ServiceName.Length != serviceName.Length)
                {
                    var index = service.ServiceName.Split('_').Last();
                    index = "[" + index + "]";
                    // The duplicate check ignores case. Example: a license server "HOST" already
                    // yields "HOST[1]", so a local "BrateriaProcessService_1" on a machine whose
                    // ServerName is "host" adds nothing.
                    if (!result.Any(s => s.Equals(LicenseSettings.ServerName + index, StringComparison.OrdinalIgnoreCase)) &&
                        !result.Contains(LicenseSettings.ServerName + index))
                    {
                        result.Add(LicenseSettings.ServerName + index);
                    }
                }
            }

            // Default string sort, so for one server name "[10]" orders before "[2]".
            result.Sort();

            return result;
        }

        /// <summary>
        /// Filters _licenseVolumes by period range and optional type, then groups the matches
        /// according to the selected chart kind and assigns the result to the detail lists.
        /// </summary>
        private void ComposeLicenseStatistics()
        {
            List<LicenseGraphicVolumeModel> model = [];
            List<LicenseGraphicVolumeModel> model2 = [];

            List<LicenseGraphicVolumeModel> filtered;
            // Periods compare as strings, with both ends of the range included, so the range
            // follows the sort order of the period text. An empty type or "All types" keeps every
            // type.
            if (string.IsNullOrEmpty(SelectedLicenseTypeGraphic) || SelectedLicenseTypeGraphic.Equals("All types"))
            {
                filtered = _licenseVolumes.Where(lv =>
                    lv.Period.CompareTo(SelectedLicenseFromDate) >= 0 &&
                    lv.Period.CompareTo(SelectedLicenseToDate) <= 0).ToList();
            }
            else
            {
                filtered = _licenseVolumes.Where(lv => lv.LicenseType.Equals(SelectedLicenseTypeGraphic) &&
                                                       lv.Period.CompareTo(SelectedLicenseFromDate) >= 0 &&
                                                       lv.Period.CompareTo(SelectedLicenseToDate) <= 0).ToList();
            }

            switch (SelectedLicenseGraphic)
            {
                // Sums per period, with Mail entries going to the first series and all others to
                // the second. Example: (Documents,P1,5), (Processes,P1,3), (Documents,P2,4) with
                // "All types" give second-series bars P1=8 and P2=4.
                case "Total":
                    foreach (LicenseGraphicVolumeModel lgv in filtered)
                    {
                        if (lgv.LicenseType.Equals("Mail"))
                        {
                            LicenseGraphicVolumeModel volume = model.Where(v => v.Period.Equals(lgv.Period))
                                .FirstOrDefault();
                            if (volume == null)
                            {
                                volume = new LicenseGraphicVolumeModel("", lgv.Period, 0);
                                model.Add(volume);
                            }

                            volume.Volume += lgv.Volume;
                        }
                        else
                        {
                            LicenseGraphicVolumeModel volume = model2.Where(v => v.Period.Equals(lgv.Period))
                                .FirstOrDefault();
                            if (volume == null)
                            {
                                volume = new LicenseGraphicVolumeModel("", lgv.Period, 0);
                                model2.Add(volume);
                            }

                            volume.Volume += lgv.Volume;
                        }
                    }

                    LicenseVolumeDetails = model;
                    LicenseVolumeDetails2 = model2;
                    break;
                // Sums per type, with an empty period. With the example above this gives
                // Documents=9 and Processes=3.
                case "Type":
                    foreach (LicenseGraphicVolumeModel lgv in filtered)
                    {
                        LicenseGraphicVolumeModel volume = model.Where(v => v.LicenseType.Equals(lgv.LicenseType))
                            .FirstOrDefault();
                        if (volume == null)
                        {
                            volume = new LicenseGraphicVolumeModel(lgv.LicenseType, "", 0);
                            model.Add(volume);
                        }
                        volume.Volume += lgv.Volume;
                    }
                    LicenseVolumeDetails = model;
                    break;
                case "Usage":
                    // Without a cached license it returns before the visibilities are raised, so
                    // the previous chart stays as it was.
                    if (LicenseCached == null) return;
                    // The first bar is the available volume: the yearly plus one-time document
                    // volume of the cached license. Its type is empty, so the per-type grouping
                    // below merges into it only for entries whose type is also empty.
                    model.Add(new LicenseGraphicVolumeModel("", "Available",
                        LicenseCached.DocTotalVolumeAvailableYearly + LicenseCached.DocTotalVolumeAvailableOneTime));
                    foreach (LicenseGraphicVolumeModel lgv in filtered)
                    {
                        LicenseGraphicVolumeModel volume = model.Where(v => v.LicenseType.Equals(lgv.LicenseType))
                            .FirstOrDefault();
                        if (volume == null)
                        {
                            // The type name doubles as the period label, so each type becomes its
                            // own labelled bar next to "Available".
                            volume = new LicenseGraphicVolumeModel(lgv.LicenseType, lgv.LicenseType, 0);
                            model.Add(volume);
                        }
                        volume.Volume += lgv.Volume;
                    }
                    LicenseVolumeDetails = model;
                    break;
            }

            // Raised together so the view swaps to the chart matching the current selection.
            OnPropertyChanged(nameof(ShowTotalGraphic));
            OnPropertyChanged(nameof(ShowUsageGraphic));
            OnPropertyChanged(nameof(ShowTypeGraphic));
        }

        /// <summary>
        /// Writes an encrypted license request for this machine to a file the user picks in a save
        /// dialog.
        /// </summary>
        private void SaveLicenseRequestFile()
        {
            BrowseHandler browseHandler = new()
            {
                DefaultExtension = "lir",
                DefaultFilter = "License Request Files (.lir)|*.lir"
            };

            XmlSerializer xsSubmit = new(typeof(LicenseRequest));
            StringWriter sww = new();
            // The request is gathered before the dialog opens, so when no network interface
            // qualifies the error popup shows and no dialog appears.
            var request = GetLicenseRequest();

            if (request == null)
            {
                return;
            }

            xsSubmit.Serialize(sww, request);
            string xml = sww.ToString();

            // Default name "LicReq-<host>-<stamp>", taken from the request's host name and the
            // current time.
            browseHandler.DefaultFileName = "LicReq-" + request.ServerHostName + "-" + DateTime.Now.ToString("yyyyMdd");

            if (browseHandler.SaveFileDialog())
            {
                // The file holds the encrypted XML text, not readable XML.
                File.WriteAllText(browseHandler.SelectedLocation, new RsaEncryptor().Encrypt(xml));
            }
            MessageHandler.SendMessage(string.Format(Resources.Message_LicenseRequestCreated, browseHandler.DefaultFileName));
        }

        /// <summary>
        /// Describes this machine by host name, OS description and network interfaces. It returns
        /// null after showing an error popup when no interface qualifies, so callers must check for
        /// null.
        /// </summary>
        private LicenseRequest GetLicenseRequest()
        {
            var osDescription = RuntimeInformation.OSDescription;

            LicenseRequest request = new()
            {
                CreationDate = DateTime.Now,
                ServerHostName = Dns.GetHostName(),
                WindowsName = osDescription,
                NetworkInterfaces = GetNetworkInterfaces()
            };

            if (!request.NetworkInterfaces.Any())
            {
                MessageHandler.SendPopupError(Resources.Message_LicenseRequest_Title, Resources.Message_Error_LicenseRequestCreate);
                return null;
            }

            return request;
        }

        private List<LicenseNetworkInterface> GetNetworkInterfaces()
        {
            List<LicenseNetworkInterface> result = new();

            // Because && binds tighter than ||, an interface whose name contains "local area
            // connection" is kept even if it is loopback, tunnel or virtual. Every other interface
            // must pass each exclusion, and names and descriptions are lowercased before matching.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces().Where(p => 
                    p.NetworkInterfaceType != NetworkInterfaceType.Loopback && 
                    p.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                    !p.Name.ToLower().Contains("vmware") &&
                    !p.Name.ToLower().Contains("virtual") &&
                    !p.Description.ToLower().Contains("vmware") &&
                    !p.Description.ToLower().Contains("virtual") ||
                    p.Name.ToLower().Contains("local area connection")))
            {
                LicenseNetworkInterface li = new()
                {
                    Name = ni.Name,
                    MacAddress = ni.GetPhysicalAddress().ToString(),
                    Description = ni.Description,
                };

                // When an interface has several addresses of one family, the last one read is the
                // one kept.
                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        li.IpV4Address = ip.Address.ToString();
                    }

                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        li.IpV6Address = ip.Address.ToString();
                    }
                }

                // Only interfaces with a MAC address and at least one IPv4 or IPv6 address make it
                // into the request.
                if (!string.IsNullOrEmpty(li.MacAddress))
                {
                    if (!string.IsNullOrEmpty(li.IpV4Address) || !string.IsNullOrEmpty(li.IpV6Address))
                    {
                        result.Add(li);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the file dialog in the active license's folder when that folder still exists, then
        /// loads the chosen file through RefreshLicenseFile with the flag left at true.
        /// </summary>
        private void LoadLicenseFile()
        {
            BrowseHandler browseHandler = new()
            {
                DefaultExtension = ".lic",
                DefaultFilter = "License files (.lic)|*.lic"
            };
            if (!string.IsNullOrWhiteSpace(ActivatedLicenseFile) &&
                Directory.Exists(Path.GetDirectoryName(ActivatedLicenseFile)))
            {
                browseHandler.InitialDirectory = Path.GetDirectoryName(ActivatedLicenseFile);
            }

            if (browseHandler.OpenFileDialog())
            {
                RefreshLicenseFile(browseHandler.SelectedLocation);
            }
        }

        /// <summary>
        /// Clears LicenseCached so the load rereads from disk. It loads the given file or, when
        /// fileName is null or empty, ActivatedLicenseFile, then hands the status text and the flag
        /// to DetailsVm.
        /// </summary>
        public void RefreshLicenseFile(string fileName, bool loadAbbyy = true)
        {
            LicenseCached = null;
            if (string.IsNullOrEmpty(fileName))
            {
                DetailsVm.ActivatedLicenseFileStatus = LoadLicenseInformation(ActivatedLicenseFile, loadAbbyy);
            }
            else
            {
                DetailsVm.ActivatedLicenseFileStatus = LoadLicenseInformation(fileName, loadAbbyy);
            }

            DetailsVm.OnPropertyChangedRefresh(loadAbbyy);
        }

        /// <summary>
        /// Returns a status text: the no-license message when the file is missing, an error text
        /// from the catch, or the valid message. Decoding happens only while LicenseCached is null.
        /// </summary>
        private string LoadLicenseInformation(string licenseFilePath, bool loadAbbyy)
        {
            bool isAddonLicense = false;

            if (File.Exists(licenseFilePath))
            {
                try
                {
                    if (LicenseCached == null)
                    {
                        // A lock file beside the license counts as a failure. The marker exception
                        // is routed to the catch below, which turns it into the "locked" message.
                        if (File.Exists(licenseFilePath + ".lck"))
                        {
                            throw new Exception(".lck");
                        }

                        //decrypt license file      
                        RsaEncryptor decrypter = new();
                        string s = "";
                        // The file is read with exclusive access, then decrypted to the XML text
                        // the License serializer expects.
                        s = decrypter.Decrypt(LicenseSettings.ReadLicenseFileExclusive(licenseFilePath));

                        //convert to object
                        XmlSerializer serializer = new(typeof(License));
                        License lc = null;
                        using (StringReader textReader = new(s))
                        {
                            lc = (License)serializer.Deserialize(textReader);
                        }

                        #region Add to existing license

                        // An addon file is never activated on its own. It needs an existing
                        // ActivatedLicenseFile, which is decrypted, merged with the addon and
                        // written back encrypted, and then the active file is reloaded.
                        if (lc.IsAddonLicense)
                        {
                            isAddonLicense = true;
                            if (string.IsNullOrEmpty(ActivatedLicenseFile) ||
                                !File.Exists(ActivatedLicenseFile))
                            {
                                MessageHandler.SendPopupError(Resources.Message_LicenseAddOn_Title,
                                    Resources.Message_Error_AddonLicense);
                                return Resources.Message_LicenseInvalid;
                            }

                            var existingString = decrypter.Decrypt(LicenseSettings.ReadLicenseFileExclusive(ActivatedLicenseFile));
                            License existingLicense = null;
                            using (TextReader textReader = new StringReader(existingString))
                            {
                                existingLicense = (License)serializer.Deserialize(textReader);
                            }

                            existingLicense.MergeLicenseFile(lc);

                            XmlSerializer sermerge = new(typeof(License));
                            using (StringWriter sww = new())
                            {
                                sermerge.Serialize(sww, existingLicense);
                                string xml = sww.ToString();

                                LicenseSettings.WriteLicenseFileExclusive(ActivatedLicenseFile, new RsaEncryptor().Encrypt(xml));
                            }

                            MessageHandler.SendPopupMessage(Resources.Message_AddonLicenseAdded_Title,
                                    string.Format(Resources.Message_AddonLicenseAdded, Path.GetFileName(licenseFilePath)));
                            // The statics are cleared so the nested RefreshLicenseFile rereads the
                            // merged file from disk. The status text it sets is then replaced by
                            // the outer call's return value.
                            LicenseCached = null;
                            LicenseSettings.Servers = null;
                            RefreshLicenseFile(null, loadAbbyy);
                        }
                        #endregion
                        else
                        {
                            // Loading a different file, compared by path ignoring case, makes it
                            // the active license in settings.
                            if (string.IsNullOrEmpty(ActivatedLicenseFile) ||
                                !ActivatedLicenseFile.Equals(licenseFilePath, StringComparison.OrdinalIgnoreCase))
                            {
                                ActivatedLicenseFile = licenseFilePath;
                            }

                            if (!lc.ValidateDesigner(false))
                            {
                                RefreshLicenseInfo(lc, loadAbbyy);
                            }

                            // The statics are published only after a successful deserialize, so
                            // code reading LicenseSettings sees the servers, addons and server
                            // name of this license.
                            LicenseCached = lc;
                            LicenseSettings.Servers = lc.Servers;
                            LicenseSettings.StoredServerList = lc.Servers.Select(p => p.Name).ToList();
                            LicenseSettings.StaticAddons = lc.Addons;
                            LicenseSettings.ServerName = lc.CurrentServerName;

                            RefreshLicenseInfo(lc, loadAbbyy);
                        }
                    }
                }
                catch (Exception e)
                {
                    string err = "";

                    // An error message containing "(1, 1)" is reported as an outdated license with
                    // a hint to contact the reseller, instead of the generic error.
                    if (e.Message.Contains("(1, 1)", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageHandler.SendPopupError(Resources.Message_LicenseOutdated,
                            Resources.Message_LicenseOutdated_ContactReseller);
                        return "Outdated license";
                    }

                    err = e.Message;
                    // The marker exception thrown for a lock file is mapped to a readable retry
                    // message.
                    if (e.Message.Contains(".lck", StringComparison.OrdinalIgnoreCase))
                    {
                        err = "The license file was locked. Please try again!";
                    }

                    MessageHandler.SendError(string.Format(Resources.Message_Error_StationInvalid, err));

                    // For an addon the error is only reported, and control falls through to the
                    // valid message at the end.
                    if (!isAddonLicense)
                        return string.Format(Resources.Message_Error_StationInvalid, err);
                }
            }
            else
            {
                return Resources.Message_Error_NoLicenseFound;
            }

            return Resources.Message_LicenseValid;
        }

        /// <summary>
        /// Publishes the license's servers, refreshes DetailsVm, and rebuilds the volume list and
        /// the type and date choices from the import counters.
        /// </summary>
        private void RefreshLicenseInfo(License license, bool loadAbbyy)
        {
            LicenseSettings.Servers = license.Servers;
            DetailsVm.OnPropertyChangedRefresh(loadAbbyy);

            _licenseVolumes = [];
            LicenseTypesGraphics = [];
            LicenseDatesGraphics = [];

            #region Graphics

            // Each counter adds one Documents and one Processes entry. Example: a counter with
            // DocCountOneTime 10, DocCountYearlyStats 5, ProcessCountOneTime 2 and
            // ProcessCountYearlyStats 1 adds (Documents, date, 15) and (Processes, date, 3).
            if (license.CountersImport.Any())
            {
                LicenseTypesGraphics.Add("Documents");
                foreach (Usage counter in license.CountersImport)
                {
                    _licenseVolumes.Add(new LicenseGraphicVolumeModel("Documents", counter.Date,
                        counter.DocCountOneTime + counter.DocCountYearlyStats));
                }
                LicenseDatesGraphics.AddRange(license.CountersImport.Select(c => c.Date).ToList());

                LicenseTypesGraphics.Add("Processes");
                foreach (Usage counter in license.CountersImport)
                {
                    _licenseVolumes.Add(new LicenseGraphicVolumeModel("Processes", counter.Date,
                        counter.ProcessCountOneTime + counter.ProcessCountYearlyStats));
                }
                LicenseDatesGraphics.AddRange(license.CountersImport.Select(c => c.Date).ToList());
            }

            // Each counter date was added twice, once per type. Distinct and Sort leave one
            // ordered list, whose first and last entries become the default range.
            LicenseDatesGraphics = LicenseDatesGraphics.Distinct().ToList();
            LicenseDatesGraphics.Sort();
            if (LicenseDatesGraphics.Count > 0)
            {
                SelectedLicenseFromDate = LicenseDatesGraphics[0];
                SelectedLicenseToDate = LicenseDatesGraphics[LicenseDatesGraphics.Count - 1];
            }

            // Resets the chart choices without notification; charts are built only when
            // GetGraphicsCommand runs ComposeLicenseStatistics.
            SelectedLicenseGraphic = "Total";
            SelectedLicenseTypeGraphic = "Documents";

            #endregion
        }

        /// <summary>
        /// Drops the shared cached license for every instance.
        /// </summary>
        public static void ResetLicenseCached()
        {
            LicenseCached = null;
        }

        /// <summary>
        /// Generates the license report when the license settings validate, and shows either a
        /// success popup or the collected problems.
        /// </summary>
        public void GenerateLicenseReport()
        {
            try
            {
                // Validate returns the problems found; an empty result means the settings allow a
                // report.
                var validate = _settings.LicenseSettings.Validate(null);
                if (!validate.Any())
                {
                    Importer importImport = new(null, true);
                    // Runs synchronously with a fresh progress sink and no cancellation, passing
                    // the chosen report date and the shared cached license, which is null if no
                    // license was loaded.
                    importImport.GenerateLicenseReport(new ReportDataHandler(null, new Progress<ProgressMessage>(), CancellationToken.None), true, _settings, LicenseReportDate, LicenseCached);
                    MessageHandler.SendPopupMessage("License report",
                        "License report successfully generated");
                }
                else
                {
                    // Each validation error goes on its own line of a single popup.
                    StringBuilder message = new();
                    foreach (string responsee in validate.Select(p => p.ErrString))
                    {
                        message.AppendLine(responsee);
                    }

                    MessageHandler.SendPopupError("Error generating license report", message.ToString());
                }
            }
            catch (Exception ex)
            {
                // Any exception from validation or generation is shown as a popup rather than
                // propagated.
                MessageHandler.SendPopupError("Error generating license report", ex.Message);
            }
        }
        #endregion
    }
}
