/*
 * Turns the license cached in LicenseViewModel.LicenseCached into display values for a tree view
 * header, using "", "-", 0 or Hidden when no license is cached. Document and process counts are
 * formatted with German digit grouping. An unlimited flag on any volume entry replaces the yearly
 * document figures, or every process figure, with "Unlimited". OnPropertyChangedRefresh raises
 * change notifications for the bound properties and, when asked, points AbbyyEngine at the runtime
 * key and then the designer key, copying each license's page counters into plain auto-properties.
 * Reading the two serial-number getters or refreshing changes which license AbbyyEngine currently
 * holds.
 */
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using System;
using System.Globalization;
using Brateria.Enterprise.Designer.Properties;
using System.Linq;
using System.Windows;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels
{
    public class LicenseDetailsViewModel : TreeViewHeaderViewModel
    {
        /// <summary>
        /// Created on first read and then reused; its contents are rebuilt on every read of
        /// AddonsCollection.
        /// </summary>
        private RadObservableCollection<string> _addonsCollection;
        /// <summary>
        /// Backing field for ActivatedLicenseFileStatus; starts as an empty string.
        /// </summary>
        private string _activatedLicenseFileStatus = string.Empty;

        public LicenseDetailsViewModel(TreeViewItemViewModel parent)
            : base(false, "License", parent)
        {
        }

        /// <summary>
        /// These getters read LicenseViewModel.LicenseCached again on every get, so the view only
        /// shows new values after OnPropertyChanged is raised for them.
        /// </summary>
        public string EndUserName => LicenseViewModel.LicenseCached == null ? "" : LicenseViewModel.LicenseCached.EndUserName;

        public string ResellerName => LicenseViewModel.LicenseCached == null ? "" : LicenseViewModel.LicenseCached.ResellerName;

        /// <summary>
        /// The Id is shown through its own ToString.
        /// </summary>
        public string LicenseGUID => LicenseViewModel.LicenseCached == null ? "" : LicenseViewModel.LicenseCached.Id.ToString();

        /// <summary>
        /// Reading this getter calls SetLicense with the runtime key, which changes the engine's
        /// current license. It then returns that license's serial number, or empty if the loader,
        /// engine or license is null.
        /// </summary>
        public string LicenseAbbyyGUID
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    AbbyyEngine.SetLicense(Global.AbbyyLicenseKey);
                    return AbbyyEngine.EngineLoader?.Engine?.CurrentLicense?.SerialNumber ?? string.Empty;
                }
                return "";
            }
        }

        /// <summary>
        /// Works like LicenseAbbyyGUID but with the designer key, so whichever of the two getters
        /// was read last leaves its license set on the engine.
        /// </summary>
        public string LicenseAbbyyDesignerGUID
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    AbbyyEngine.SetLicense(Global.AbbyyLicenseKeyDesigner);
                    return AbbyyEngine.EngineLoader?.Engine?.CurrentLicense?.SerialNumber ?? string.Empty;
                }
                return "";
            }
        }

        public RadObservableCollection<string> AddonsCollection
        {
            get
            {
                if (_addonsCollection == null)
                {
                    _addonsCollection = new RadObservableCollection<string>();
                }
                // Clearing and refilling the same instance lets the bound control keep one
                // collection while it shows the current addons.
                _addonsCollection.Clear();
                if (LicenseViewModel.LicenseCached != null)
                {
                    foreach (Addons addonCached in LicenseViewModel.LicenseCached.Addons)
                    {
                        // Each addon enum value is shown by its description text, not its name.
                        _addonsCollection.Add(EnumHelper.Description(addonCached));
                    }
                }
                return _addonsCollection;
            }
        }

        public string DocTotalVolumeOneTime
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    // The format "#,#" with de-DE groups thousands with dots, e.g. 1234567 becomes
                    // "1.234.567". A value of 0 gives an empty string, because "#" writes no digit
                    // for zero.
                    return LicenseViewModel.LicenseCached.DocTotalVolumeOneTime.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                // "-" stands for no cached license, while the int "used" properties give 0 in that
                // case.
                return "-";
            }
        }

        /// <summary>
        /// Used counts stay int rather than formatted strings.
        /// </summary>
        public int DocTotalVolumeUsedOneTime => LicenseViewModel.LicenseCached == null ? 0 : LicenseViewModel.LicenseCached.DocTotalVolumeUsedOneTime;

        public string DocTotalVolumeAvailableOneTime
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    return LicenseViewModel.LicenseCached.DocTotalVolumeAvailableOneTime.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                return "-";
            }
        }

        public string DocTotalVolumeYearly
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    // If any volume entry is doc-unlimited, the yearly total shows "Unlimited"
                    // whatever the summed number is. The one-time document figures do not check
                    // this flag.
                    if (LicenseViewModel.LicenseCached.Volumes.Any(p => p.IsDocUnlimited))
                    {
                        return "Unlimited";
                    }
                    return LicenseViewModel.LicenseCached.DocTotalVolumeYearly.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                return "-";
            }
        }

        public int DocTotalVolumeUsedYearly => LicenseViewModel.LicenseCached == null ? 0 : LicenseViewModel.LicenseCached.DocTotalVolumeUsedYearly;

        public string DocTotalVolumeAvailableYearly
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    if (LicenseViewModel.LicenseCached.Volumes.Any(p => p.IsDocUnlimited))
                    {
                        return "Unlimited";
                    }
                    return LicenseViewModel.LicenseCached.DocTotalVolumeAvailableYearly.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                return "-";
            }
        }

        /// <summary>
        /// Hidden when nothing is cached and when any volume has unlimited processes. Hidden keeps
        /// the element's layout space, unlike Collapsed.
        /// </summary>
        public Visibility ProcessCounterVisibility
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    if (LicenseViewModel.LicenseCached.Volumes.Any(p => p.IsProcessUnlimited))
                    {
                        return Visibility.Hidden;
                    }
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        public string ProcessTotalVolumeOneTime
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    // Unlike the document figures, the process unlimited flag applies to both the
                    // one-time and the yearly values.
                    if (LicenseViewModel.LicenseCached.Volumes.Any(p => p.IsProcessUnlimited))
                    {
                        return "Unlimited";
                    }
                    return LicenseViewModel.LicenseCached.ProcessTotalVolumeOneTime.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                return "-";
            }
        }

        public int ProcessTotalVolumeUsedOneTime => LicenseViewModel.LicenseCached == null ? 0 : LicenseViewModel.LicenseCached.ProcessTotalVolumeUsedOneTime;

        public string ProcessTotalVolumeAvailableOneTime
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    if (LicenseViewModel.LicenseCached.Volumes.Any(p => p.IsProcessUnlimited))
                    {
                        return "Unlimited";
                    }
                    return LicenseViewModel.LicenseCached.ProcessTotalVolumeAvailableOneTime.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                return "-";
            }
        }

        public string ProcessTotalVolumeYearly
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    if (LicenseViewModel.LicenseCached.Volumes.Any(p => p.IsProcessUnlimited))
                    {
                        return "Unlimited";
                    }
                    return LicenseViewModel.LicenseCached.ProcessTotalVolumeYearly.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                return "-";
            }
        }

        public int ProcessTotalVolumeUsedYearly => LicenseViewModel.LicenseCached == null ? 0 : LicenseViewModel.LicenseCached.ProcessTotalVolumeUsedYearly;

        public string ProcessTotalVolumeAvailableYearly
        {
            get
            {
                if (LicenseViewModel.LicenseCached != null)
                {
                    if (LicenseViewModel.LicenseCached.Volumes.Any(p => p.IsProcessUnlimited))
                    {
                        return "Unlimited";
                    }
                    return LicenseViewModel.LicenseCached.ProcessTotalVolumeAvailableYearly.ToString("#,#", CultureInfo.GetCultureInfo("de-DE"));
                }
                return "-";
            }
        }

        public virtual string ActivatedLicenseFileStatus
        {
            get
            {
                return _activatedLicenseFileStatus;
            }
            set
            {
                // The only setter here that raises its own notification.
                _activatedLicenseFileStatus = value;
                OnPropertyChanged("ActivatedLicenseFileStatus");
            }
        }

        /// <summary>
        /// Call this after LicenseViewModel.LicenseCached changes, because the computed getters
        /// raise no notifications of their own.
        /// </summary>
        public virtual void OnPropertyChangedRefresh(bool loadAbbyy)
        {
            OnPropertyChanged("ActivatedLicenseFileStatus");
            OnPropertyChanged("EndUserName");
            OnPropertyChanged("ResellerName");
            OnPropertyChanged("DocTotalVolumeOneTime");
            OnPropertyChanged("DocTotalVolumeYearly");
            OnPropertyChanged("DocTotalVolumeAvailableOneTime");
            OnPropertyChanged("DocTotalVolumeAvailableYearly");
            OnPropertyChanged("DocTotalVolumeUsedOneTime");
            OnPropertyChanged("DocTotalVolumeUsedYearly");
            OnPropertyChanged("ProcessTotalVolumeOneTime");
            OnPropertyChanged("ProcessTotalVolumeYearly");
            OnPropertyChanged("ProcessTotalVolumeAvailableOneTime");
            OnPropertyChanged("ProcessTotalVolumeAvailableYearly");
            OnPropertyChanged("ProcessTotalVolumeUsedOneTime");
            OnPropertyChanged("ProcessTotalVolumeUsedYearly");
            // Raising this makes bindings read AddonsCollection again, which rebuilds its
            // contents.
            OnPropertyChanged("AddonsCollection");
            // Engine work runs only with a cached license and loadAbbyy true. Otherwise the Abbyy
            // properties keep their last values and are just announced again below.
            if (LicenseViewModel.LicenseCached != null && loadAbbyy)
            {
                // The engine is unloaded and initialized again only when its current folder
                // differs from the runtime folder, compared without regard to case.
                if (!AbbyyEngine.EngineLoader.CurrentAbbyyFolder.Equals(Global.AbbyyFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    AbbyyEngine.UnloadEngine();
                    AbbyyEngine.InitializeEngine(Global.AbbyyFolder);
                }
                AbbyyEngine.SetLicense(Global.AbbyyLicenseKey);
                var license = AbbyyEngine.EngineLoader?.Engine?.CurrentLicense;
                // The license counts as valid only with at least one available engine module; a
                // null license or zero modules gives the disabled message.
                AbbyyLicenseFileStatus = (license != null && license.AvailableEngineModules > 0) ? Resources.Message_LicenseValid : Resources.Message_LicenseDisabled;
                AbbyySerialNumber = license?.SerialNumber ?? string.Empty;
                // Null when there is no license, since the ?. skips the ToString call.
                AbbyyRefreshingPeriod = license?.get_VolumeRefreshingPeriod(FREngine.LicenseCounterTypeEnum.LCT_Pages).ToString();
                AbbyyTotalVolume = license?.get_Volume(FREngine.LicenseCounterTypeEnum.LCT_Pages) ?? 0;
                // Used pages are the total minus the remaining pages, e.g. a volume of 10000 with
                // 2500 remaining gives 7500.
                AbbyyTotalVolumeUsed = license != null ? license.get_Volume(FREngine.LicenseCounterTypeEnum.LCT_Pages) - AbbyyEngine.EngineLoader.Engine.CurrentLicense.get_VolumeRemaining(FREngine.LicenseCounterTypeEnum.LCT_Pages) : 0;
                AbbyyTotalVolumeAvailable = license?.get_VolumeRemaining(FREngine.LicenseCounterTypeEnum.LCT_Pages) ?? 0;

                // The designer pass runs only for a non-blank designer key that differs from the
                // runtime key; otherwise the designer properties keep their previous values.
                if (!string.IsNullOrWhiteSpace(Global.AbbyyLicenseKeyDesigner) && !Global.AbbyyLicenseKeyDesigner.Equals(Global.AbbyyLicenseKey))
                {
                    // This can unload the engine set up for the runtime folder above, so after
                    // this pass the engine holds the designer folder and license.
                    if (!AbbyyEngine.EngineLoader.CurrentAbbyyFolder.Equals(Global.AbbyyFolderDesigner, StringComparison.InvariantCultureIgnoreCase))
                    {
                        AbbyyEngine.UnloadEngine();
                        AbbyyEngine.InitializeEngine(Global.AbbyyFolderDesigner);
                    }
                    AbbyyEngine.SetLicense(Global.AbbyyLicenseKeyDesigner);
                    license = AbbyyEngine.EngineLoader?.Engine?.CurrentLicense;
                    AbbyyLicenseFileStatusDesigner = (license != null && license.AvailableEngineModules > 0) ? Resources.Message_LicenseValid : Resources.Message_LicenseDisabled;
                    AbbyySerialNumberDesigner = license?.SerialNumber ?? string.Empty;
                    AbbyyRefreshingPeriodDesigner = license?.get_VolumeRefreshingPeriod(FREngine.LicenseCounterTypeEnum.LCT_Pages).ToString();
                    AbbyyTotalVolumeDesigner = license?.get_Volume(FREngine.LicenseCounterTypeEnum.LCT_Pages) ?? 0;
                    AbbyyTotalVolumeUsedDesigner = license != null ? license.get_Volume(FREngine.LicenseCounterTypeEnum.LCT_Pages) - AbbyyEngine.EngineLoader.Engine.CurrentLicense.get_VolumeRemaining(FREngine.LicenseCounterTypeEnum.LCT_Pages) : 0;
                    AbbyyTotalVolumeAvailableDesigner = license?.get_VolumeRemaining(FREngine.LicenseCounterTypeEnum.LCT_Pages) ?? 0;
                }
            }
            // The auto-properties below raise nothing when set, so all of them are announced here
            // after being assigned.
            OnPropertyChanged("AbbyyLicenseVisibility");
            OnPropertyChanged("AbbyyLicenseFileStatus"); 
            OnPropertyChanged("AbbyySerialNumber");
            OnPropertyChanged("AbbyyRefreshingPeriod");
            OnPropertyChanged("AbbyyTotalVolume");
            OnPropertyChanged("AbbyyTotalVolumeAvailable");
            OnPropertyChanged("AbbyyTotalVolumeUsed");
            OnPropertyChanged("AbbyyLicenseVisibilityDesigner");
            OnPropertyChanged("AbbyyLicenseFileStatusDesigner");
            OnPropertyChanged("AbbyySerialNumberDesigner");
            OnPropertyChanged("AbbyyRefreshingPeriodDesigner");
            OnPropertyChanged("AbbyyTotalVolumeDesigner");
            OnPropertyChanged("AbbyyTotalVolumeAvailableDesigner");
            OnPropertyChanged("AbbyyTotalVolumeUsedDesigner");
        }
        /// <summary>
        /// Plain values filled in by OnPropertyChangedRefresh; the view sees changes only through
        /// its notifications.
        /// </summary>
        public Visibility AbbyyLicenseVisibility { get; set; }
        public string AbbyyLicenseFileStatus { get; set; }
        public string AbbyySerialNumber { get; set; }
        public string AbbyyRefreshingPeriod { get; set; }
        public int AbbyyTotalVolume { get; set; }
        public int AbbyyTotalVolumeUsed { get; set; }
        public int AbbyyTotalVolumeAvailable { get; set; }
        public Visibility AbbyyLicenseVisibilityDesigner { get; set; }
        public string AbbyyLicenseFileStatusDesigner { get; set; }
        public string AbbyySerialNumberDesigner { get; set; }
        public string AbbyyRefreshingPeriodDesigner { get; set; }
        public int AbbyyTotalVolumeDesigner { get; set; }
        public int AbbyyTotalVolumeUsedDesigner { get; set; }
        public int AbbyyTotalVolumeAvailableDesigner { get; set; }
    }
}
