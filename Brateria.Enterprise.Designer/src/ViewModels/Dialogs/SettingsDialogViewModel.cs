/*
 * Hosts the editor dialog for a settings view model of one of several kinds and decides how Save
 * and Save As persist it. At construction it snapshots the settings object as XML;
 * CheckSettingsChanged later compares that snapshot with a fresh serialization to find unsaved
 * edits. Save and SaveAs dispatch on the concrete view-model type to the matching collection's
 * SaveSettings, passing false for a plain save and true for save-as, then set IsSaveChecked so the
 * close-time check stays quiet. SaveAs first opens SettingsSaveAsDialog, which renames the
 * settings object in place, and only persists when that dialog returns true.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class SettingsDialogViewModel : ViewModelBase
    {
        #region Members

        private ISettingsObjectViewModel _settingsVm;

        /// <summary>
        /// Second settings view model taken at construction and exposed as is; nothing in this
        /// class reads it.
        /// </summary>
        public ISettingsObjectViewModel OrgSettingsVm { get; set; }

        /// <summary>
        /// Full type name given by the caller; DialogName uses only the part after its last dot.
        /// </summary>
        private readonly string _locatorTypeName;

        /// <summary>
        /// List of existing settings objects, passed to every SaveSettings call and to the save-as
        /// dialog for its duplicate-name check.
        /// </summary>
        private readonly IList _items;

        /// <summary>
        /// Optional callback run at the end of a successful SaveAs, after the window is closed.
        /// </summary>
        private readonly Action _saveAsAction;

        private DelegateCommand _saveCommand;

        private DelegateCommand _saveAsCommand;

        #endregion

        #region Constructors

        public SettingsDialogViewModel(ISettingsObjectViewModel settingsVm, ISettingsObjectViewModel orgSettingsVm, string profileTypeName, IList items)
        {
            SettingsVm = settingsVm;
            OrgSettingsVm = orgSettingsVm;
            // The XML snapshot taken here is the baseline that CheckSettingsChanged compares
            // against.
            SettingsXml = settingsVm.SettingsObject.SaveToXml(new System.Xml.XmlDocument()).OuterXml;
            _locatorTypeName = profileTypeName;
            _items = items;
            ScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public SettingsDialogViewModel(ISettingsObjectViewModel settingsVm, ISettingsObjectViewModel orgSettingsVm, string profileTypeName, IList items, Action saveAsAction) : this(settingsVm, orgSettingsVm, profileTypeName, items)
        {
            // Chains to the four-argument constructor, so the earlier assignments have already run
            // when this adds the save-as callback.
            _saveAsAction = saveAsAction;
            SettingsXml = settingsVm.SettingsObject.SaveToXml(new System.Xml.XmlDocument()).OuterXml;
            ScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        #endregion

        #region Properties

        public ScrollBarVisibility ScrollBarVisibility { get; set; }

        public ScrollBarVisibility HorizontalScrollBarMode
        {
            get 
            {
                // Horizontal scrolling is disabled for these four locator view models and left on
                // Auto for every other kind.
                return (SettingsVm is SelectionListLocatorViewModel || SettingsVm is SelectionListModelLocatorViewModel || SettingsVm is OnnxClassifierLocatorViewModel || SettingsVm is ContentMatchLocatorViewModel) ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            }
        }

        public string DialogName
        {
            get
            {
                if (_settingsVm == null) return "";

                // For a name such as "A.B.OCRZoneLocator" the last segment "OCRZoneLocator" is
                // kept.
                var split = _locatorTypeName.Split('.');
                var type = split.Length == 0 ? _locatorTypeName : split[^1];

                // Inserts a space before an uppercase letter that starts a lowercase run after
                // capitals, before any capital that follows a non-capital, and between a letter
                // and a non-letter. "OCRZoneLocator" becomes "OCR Zone Locator" and "Code128"
                // becomes "Code 128".
                Regex regex = new Regex("(?<=[A-Z])(?=[A-Z][a-z]) | (?<=[^A-Z])(?=[A-Z]) | (?<=[A-Za-z])(?=[^A-Za-z])",
                    RegexOptions.IgnorePatternWhitespace);
                string text = regex.Replace(type, " ");
                text = text.Replace("  ", " ");

                return text + ": " + _settingsVm.SettingsObject.Name;
            }
        }

        private string SettingsXml { get; set; }

        public bool IsSaveChecked { get; set; }

        /// <summary>
        /// Does nothing once a save has run or when the current XML equals the snapshot. Otherwise
        /// it asks to save, calls Save or SaveAs with a null window so no window is closed, and
        /// routes default profiles to SaveAs because they cannot be saved in place.
        /// </summary>
        internal void CheckSettingsChanged()
        {
            if (!IsSaveChecked && !SettingsXml.Equals(_settingsVm.SettingsObject.SaveToXml(new System.Xml.XmlDocument()).OuterXml))
            {
                if (Common.UI.Gui.MessageHandler.SendConfirm(Properties.Resources.Message_SettingsChanged, Properties.Resources.Message_SaveChanges))
                {
                    if (SettingsVm.SettingsObject is Common.Settings.SettingsProfile profile)
                    {
                        if (profile.IsDefault)
                        {
                            SaveAs(null);
                        }
                        else
                        {
                            Save(null);
                        }
                    }
                    else
                    {
                        Save(null);
                    }
                }
            }
        }

        public ISettingsObjectViewModel SettingsVm
        {
            get
            {
                return _settingsVm;
            }
            set
            {
                // DialogName and HorizontalScrollBarMode are derived from this value, so change
                // notices are raised for them as well.
                _settingsVm = value;
                OnPropertyChanged(nameof(SettingsVm));
                OnPropertyChanged(nameof(DialogName));
                OnPropertyChanged(nameof(HorizontalScrollBarMode));
            }
        }

        /// <summary>
        /// Only false for a profile view model whose selected profile is the default one; every
        /// other kind can be saved in place.
        /// </summary>
        public bool CanSave
        {
            get
            {
                if(SettingsVm is SettingsProfileViewModel profileViewModel && profileViewModel.SelectedProfile.IsDefault)
                {
                    return false;
                }

                return true;
            }
        }

        #endregion

        #region Commands

        public DelegateCommand SaveCommand
        {
            get
            {
                // The can-execute delegate reads CanSave, which disables plain Save for default
                // profiles.
                _saveCommand ??= new DelegateCommand(delegate (object p) { Save((RadWindow)p); },
                        delegate (object p) { return (CanSave); });

                return _saveCommand;
            }
        }

        public DelegateCommand SaveAsCommand
        {
            get
            {
                _saveAsCommand ??= new DelegateCommand(delegate (object p) { SaveAs((RadWindow)p); },
                        delegate (object p) { return (true); });

                return _saveAsCommand;
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Saves profile settings and closed dialog
        /// </summary>
        /// <param name="w">Window where settings is saved from</param>
        protected void Save(RadWindow w)
        {
            // These type checks are independent ifs, not else-ifs, so a view model matching
            // several types is saved through each matching collection.
            if (SettingsVm is BaseLocatorViewModel)
            {
                LocatorsCollection.SaveSettings(_settingsVm.SettingsObject, false, _items);
            }

            if (SettingsVm is BaseDatasetViewModel)
            {
                DatabasesCollection.SaveSettings(_settingsVm.SettingsObject, false, _items);
            }

            if (SettingsVm is ValidationRuleBaseViewModel)
            {
                ValidationRulesCollection.SaveSettings(_settingsVm.SettingsObject, false, _items);
            }

            if (SettingsVm is FieldFormatterBaseViewModel)
            {
                FieldFormattersCollection.SaveSettings(_settingsVm.SettingsObject, false, _items);
            }

            if (SettingsVm is ProjectBaseViewModel)
            {
                ProjectsCollection.SaveSettings(_settingsVm.SettingsObject, false, _items);
            }

            if (SettingsVm is SettingsProfileViewModel)
            {
                ProfilesCollection.SaveSettings(_settingsVm.SettingsObject, false, _items);
            }

            // After saving, the dictionary's loaded data list is cleared and set to null.
            if (SettingsVm is DictionaryViewModel)
            {
                (SettingsVm as DictionaryViewModel).Dictionary.DictionaryDataList?.Clear();
                (SettingsVm as DictionaryViewModel).Dictionary.DictionaryDataList = null;
            }

            if (SettingsVm is IScriptViewModel)
            {
                (SettingsVm as IScriptViewModel).OnSaveAction();
            }

            Common.UI.Gui.MessageHandler.SendMessage(string.Format(Properties.Resources.Message_SaveProfile, SettingsVm.SettingsObject.Name));
            
            // Set before the window closes, so a later CheckSettingsChanged does not prompt again.
            IsSaveChecked = true;
            if (w != null)
            {
                w.DialogResult = true;
                w.Close();
            }
        }

        /// <summary>
        /// Saves profile settings as a new profile and closed dialog
        /// </summary>
        /// <param name="w">Window where settings is saved from</param>
        protected void SaveAs(RadWindow w)
        {
            // Save As proceeds in advanced mode, or for non-script view models. A script view
            // model is otherwise allowed only when no script class already has its current name
            // and it is one of the four listed settings types.
            if (MainViewModels.MainViewModels.MainSettings.IsAdvancedMode || (SettingsVm is not IScriptViewModel) || (!ScriptHandler.ClassNameExists(SettingsVm.SettingsObject.Name) && (SettingsVm is ExtractionSettingsViewModel || SettingsVm is ValidationSettingsViewModel || SettingsVm is ZoneSelectionSettingsViewModel || _settingsVm is DocReviewSettingsViewModel)))
            {
                // Captured before the save-as dialog runs because that dialog renames the settings
                // object in place, and both OnSaveAsAction and the message need the old name.
                var orgName = SettingsVm.SettingsObject.Name;
                SettingsSaveAsDialogViewModel vm = new SettingsSaveAsDialogViewModel(SettingsVm.SettingsObject, _items);
                var sad = new SettingsSaveAsDialog() { Owner = w, DataContext = vm };
                sad.ShowDialog();
                // DialogResult is a nullable bool, so a cancelled or closed dialog leaves
                // everything untouched.
                if (sad.DialogResult == true)
                {
                    if (SettingsVm is BaseLocatorViewModel)
                    {
                        LocatorsCollection.SaveSettings(_settingsVm.SettingsObject, true, _items);
                    }

                    if (SettingsVm is BaseDatasetViewModel)
                    {
                        DatabasesCollection.SaveSettings(_settingsVm.SettingsObject, true, _items);
                    }

                    if (SettingsVm is ValidationRuleBaseViewModel)
                    {
                        ValidationRulesCollection.SaveSettings(_settingsVm.SettingsObject, true, _items);
                    }

                    if (SettingsVm is FieldFormatterBaseViewModel)
                    {
                        FieldFormattersCollection.SaveSettings(_settingsVm.SettingsObject, true, _items);
                    }

                    if (SettingsVm is ProjectBaseViewModel)
                    {
                        ProjectsCollection.SaveSettings(_settingsVm.SettingsObject, true, _items);
                    }

                    if (SettingsVm is SettingsProfileViewModel)
                    {
                        ProfilesCollection.SaveSettings(_settingsVm.SettingsObject, true, _items);
                    }

                    if (SettingsVm is DictionaryViewModel)
                    {
                        (SettingsVm as DictionaryViewModel).Dictionary.DictionaryDataList?.Clear();
                        (SettingsVm as DictionaryViewModel).Dictionary.DictionaryDataList = null;
                    }

                    if (SettingsVm is IScriptViewModel)
                    {
                        (SettingsVm as IScriptViewModel).OnSaveAsAction(orgName);
                    }

                    IsSaveChecked = true;

                    Common.UI.Gui.MessageHandler.SendMessage(string.Format(Properties.Resources.Message_SaveAsProfile, orgName, SettingsVm.SettingsObject.Name));
                    
                    
                    if (w != null)
                    {
                        w.DialogResult = true;
                        w.Close();
                    }

                    // Runs only after a confirmed Save As, following the window close.
                    _saveAsAction?.Invoke();
                }
            }
            else
            {
                Common.UI.Gui.MessageHandler.SendPopupError("Save as not allowed", "Saving components containing scripting can only be saved in Advanced mode");
            }
        }

        /// <summary>
        /// When disposing, the base class is disposed and then the hosted settings view model;
        /// nothing is released when called from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
                _settingsVm?.Dispose();
            }
        }
        #endregion
    }
}
