/*
 * Edits a zone selection settings profile in the designer and keeps the bound view collections in
 * step with the underlying ZoneSelectionSettings. Document fields are rebuilt from the stored
 * field list merged with the document fields of the workflow's extraction activities.
 * CollectionChanged handlers copy edits made to the view collections back into Settings. Action
 * buttons are loaded from Settings once and then mirrored the same way. Scalar properties pass
 * straight through to Settings and raise change notifications. Lazily created commands drive
 * folder browsing, field ordering, adding and removing buttons, and a script editor dialog whose
 * result is written only when OnSaveAction or OnSaveAsAction is called afterwards.
 */
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels
{
    /// <summary>
    /// Every bound property reads and writes through Settings, so the profile given to the
    /// constructor must be a ZoneSelectionSettings; any other type makes the cast in Settings throw
    /// InvalidCastException.
    /// </summary>
    public class ZoneSelectionSettingsViewModel : SettingsProfileViewModel, IScriptViewModel
    {
        /// <summary>
        /// Backing collection for DocumentFields. It is created once, but its contents are cleared
        /// and rebuilt on every read of DocumentFields.
        /// </summary>
        private RadObservableCollection<ZoneSelectionFieldViewModel> _documentFields;
        /// <summary>
        /// Backing collection for BatchFields. It is rebuilt on every read, and its contents are
        /// never copied back into Settings.
        /// </summary>
        private RadObservableCollection<ZoneSelectionFieldViewModel> _batchFields;
        private ZoneSelectionFieldViewModel _selectedDocumentField;
        private RadObservableCollection<ZoneSelectionActionButtonViewModel> _actionButtons;
        private ZoneSelectionActionButtonViewModel _selectedActionButton;
        /// <summary>
        /// Filled on first read only, so it does not follow later changes to the document fields.
        /// </summary>
        private RadObservableCollection<string> _extractionFieldNamesList;
        /// <summary>
        /// Filled on first read with a "&lt;None&gt;" placeholder at index 0. Both dictionary
        /// selectors share it.
        /// </summary>
        private List<BaseDataset> _dictionariesList;
        private DelegateCommand _browseBWListPathCommand, _browseBlacklistGeneralFolderCommand, _browseLowConfGeneralFolderCommand;
        private DelegateCommand _editScriptCommand;
        private DelegateCommand _removeFieldCommand;
        private DelegateCommand _moveUpFieldCommand;
        private DelegateCommand _moveDownFieldCommand;
        private DelegateCommand _addButtonCommand;
        private DelegateCommand _removeButtonCommand;

        public ZoneSelectionSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        {
            // Builds the selector for the Xls export profile from the export profiles and the
            // profile currently held in Settings.XlsExportSettings. Settings is read here, so
            // SelectedProfile is already used during construction.
            this.ExtInfoExportViewModel = new ProfileStringSelectViewModel("Xls Export", ProfilesCollection.ExportExtInfoProfiles, this.Settings.XlsExportSettings, typeof(ExtInfoExportViewModel), this.Settings, this);
        }

        /// <summary>
        /// Copies single-item changes of the DocumentFields collection into
        /// Settings.DocumentValFields, so stored membership and order follow the view. Only the
        /// first entry of NewItems or OldItems is used, which fits the single-item Add, Remove and
        /// Move changes that ObservableCollection methods raise.
        /// </summary>
        private void Fields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Settings.DocumentValFields.Add((e.NewItems[0] as ZoneSelectionFieldViewModel).Field);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Settings.DocumentValFields.Remove((e.OldItems[0] as ZoneSelectionFieldViewModel).Field);
                    break;
                case NotifyCollectionChangedAction.Move:
                    // For Move the item already sits at its new place in _documentFields, so its
                    // index there is the target. The backing field is read directly because the
                    // DocumentFields getter would rebuild the list. Example: moving the third
                    // field up gives index 1; the field is removed from Settings and reinserted at
                    // position 1.
                    int index = _documentFields.ToList().FindIndex(p => p.Name.Equals((e.NewItems[0] as ZoneSelectionFieldViewModel).Name));
                    Settings.DocumentValFields.Remove((e.NewItems[0] as ZoneSelectionFieldViewModel).Field);
                    Settings.DocumentValFields.Insert(index, (e.NewItems[0] as ZoneSelectionFieldViewModel).Field);
                    break;
                // Reset comes from clearing or rebuilding the collection in DocumentFields. It is
                // ignored because GenerateFieldsCollection has already written any new fields into
                // Settings.DocumentValFields itself.
                case NotifyCollectionChangedAction.Reset:
                    break;
                // Replace and any other action throw, so code that changes DocumentFields may only
                // add, remove, move or clear.
                default: throw new Exception("Unhandled zoneSelectionFields observablecollection action: " + e.Action.ToString());
            }

            this.OnPropertyChanged("Name");
        }

        /// <summary>
        /// Mirrors single-item adds and removes on ActionButtons into Settings.ActionButtons; only
        /// the first item of each change is copied.
        /// </summary>
        private void ActionButtons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Settings.ActionButtons.Add((e.NewItems[0] as ZoneSelectionActionButtonViewModel).Button);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Settings.ActionButtons.Remove((e.OldItems[0] as ZoneSelectionActionButtonViewModel).Button);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
                // Move, Replace and any other action throw here, so ActionButtons must not be
                // reordered or have items replaced in place.
                default: throw new Exception("Unhandled actionbuttons observablecollection action: " + e.Action.ToString());
            }

            this.OnPropertyChanged("Name");
        }

        public ZoneSelectionSettings Settings
        {
            // Casts the base profile on every read. The setter replaces the base profile, but
            // collections already built, such as ActionButtons and the cached name and dictionary
            // lists, keep their earlier contents.
            get { return (ZoneSelectionSettings)this.SelectedProfile; }
            set { this.SelectedProfile = value; OnPropertyChanged("Settings"); }
        }

        /// <summary>
        /// Rebuilds its contents from Settings.DocumentValFields and the workflow on each read, so
        /// every binding refresh or code read produces new view model instances.
        /// </summary>
        public RadObservableCollection<ZoneSelectionFieldViewModel> DocumentFields
        {
            get
            {
                if (_documentFields == null)
                {
                    _documentFields = new RadObservableCollection<ZoneSelectionFieldViewModel>();
                    // The handler is attached only when the collection is created, so it is
                    // subscribed once for the life of this view model.
                    DocumentFields.CollectionChanged += Fields_CollectionChanged;
                }
                // With notifications suspended, the clear and the adds that follow reach listeners
                // as one change when ResumeNotifications runs.
                _documentFields.SuspendNotifications();
                _documentFields.Clear();
                // The selection is captured before the rebuild because the old view models are
                // discarded. It is then restored by name onto the matching new instance, or set to
                // null when that field is no longer listed.
                var selectedField = SelectedDocumentField;
                this.GenerateFieldsCollection(Settings.DocumentValFields, _documentFields, FieldTypes.Document);
                if (selectedField != null)
                {
                    SelectedDocumentField = _documentFields.FirstOrDefault(p => p.Name.Equals(selectedField.Name));
                }
                _documentFields.ResumeNotifications();
                return _documentFields;
            }
        }

        public RadObservableCollection<ZoneSelectionFieldViewModel> BatchFields
        {
            get
            {
                if (_batchFields == null)
                {
                    _batchFields = new RadObservableCollection<ZoneSelectionFieldViewModel>();
                }

                _batchFields.SuspendNotifications();

                _batchFields.Clear();
                // A new empty list is passed in place of stored fields, so every batch field found
                // upstream is shown as applicable. The list that collects them is then dropped,
                // which leaves Settings unchanged.
                this.GenerateFieldsCollection(new List<ZoneSelectionField>(), _batchFields, FieldTypes.Batch);

                _batchFields.ResumeNotifications();

                return _batchFields;
            }
        }

        /// <summary>
        /// The check compares references, so assigning a rebuilt view model for the same field
        /// still counts as a change and re-queries the commands.
        /// </summary>
        public ZoneSelectionFieldViewModel SelectedDocumentField
        {
            get { return _selectedDocumentField; }
            set
            {
                if (_selectedDocumentField == value)
                {
                    return;
                }

                _selectedDocumentField = value;
                OnPropertyChanged("SelectedDocumentField");
                // The remove and move commands can run only with a selection, so their CanExecute
                // has to be re-queried whenever the selection changes.
                RemoveFieldCommand.InvalidateCanExecute();

                //2016.09.20 - disable the buttons whether they ought to be
                MoveDownFieldCommand.InvalidateCanExecute();
                MoveUpFieldCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Built once from Settings.ActionButtons. Later edits must go through this collection so
        /// the handler can mirror them into Settings.
        /// </summary>
        public RadObservableCollection<ZoneSelectionActionButtonViewModel> ActionButtons
        {
            get
            {
                if (_actionButtons == null)
                {
                    _actionButtons = new RadObservableCollection<ZoneSelectionActionButtonViewModel>();
                    foreach (var btn in Settings.ActionButtons)
                    {
                        _actionButtons.Add(new ZoneSelectionActionButtonViewModel(btn, Settings, this));
                    }
                    // Subscribing after the initial fill keeps those loading adds from being
                    // copied back into Settings.ActionButtons as duplicates.
                    _actionButtons.CollectionChanged += ActionButtons_CollectionChanged;
                }
                return _actionButtons;
            }
        }

        public ZoneSelectionActionButtonViewModel SelectedActionButton
        {
            get { return _selectedActionButton; }
            set
            {
                if (_selectedActionButton != value)
                {
                    _selectedActionButton = value;
                    OnPropertyChanged("SelectedActionButton");
                    // Remove is enabled only while a button is selected, so its CanExecute is
                    // re-queried on each change.
                    RemoveButtonCommand.InvalidateCanExecute();
                };
            }
        }

        //2016.12.02 - extract in batch
        public string ZoneSelectionContainerFieldName
        {
            // Returns the list entry that matches the stored name ignoring case, so the view gets
            // the spelling used in the list. Example: a stored "invoiceno" with "InvoiceNo" in the
            // list returns "InvoiceNo". A blank stored name, or one that is not in the list,
            // returns null.
            get { return this.ExtractionFieldNamesList.FirstOrDefault(p => (!string.IsNullOrWhiteSpace(Settings.ZoneSelectionContainerFieldName) && (p.Equals(Settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase)))); }
            set
            {
                // This comparison is case-sensitive, so picking the same name in different casing
                // is still stored and announced.
                if (value != Settings.ZoneSelectionContainerFieldName)
                {
                    Settings.ZoneSelectionContainerFieldName = value;
                    OnPropertyChanged("ZoneSelectionContainerFieldName");
                }
            }
        }

        //--------------------// -------------------- Binding helper properties
        public RadObservableCollection<string> ExtractionFieldNamesList
        {
            get
            {
                if (_extractionFieldNamesList == null)
                {
                    // The leading empty string gives the view a blank choice; picking it stores an
                    // empty name, which the getter above reports as null. The names follow in
                    // DocumentFields order, and reading DocumentFields here also runs its rebuild.
                    _extractionFieldNamesList = new RadObservableCollection<string> { "" };
                    _extractionFieldNamesList.AddRange(DocumentFields.Select((p) => p.Name));
                }
                return _extractionFieldNamesList;
            }
        }

        /// <summary>
        /// Fills observableFieldsColl with the stored fields plus the fields of the given type from
        /// the extraction activities that feed this profile. Stored fields that no such activity
        /// provides are marked as not applicable. Default entries are removed from fieldsColl
        /// first, and newly found fields are appended to it, so fieldsColl ends up holding every
        /// listed field. Example: stored [A, X] with extraction fields [a, B] gives A applicable, X
        /// not applicable and B applicable, and fieldsColl becomes [A, X, B].
        /// </summary>
        private void GenerateFieldsCollection(List<ZoneSelectionField> fieldsColl, RadObservableCollection<ZoneSelectionFieldViewModel> observableFieldsColl, FieldTypes fieldType)
        {
            fieldsColl.RemoveAll(p => p.IsDefaultSettings);

            // Without a parent there is no workflow to consult, so the else branch lists every
            // non-default stored field as applicable.
            if (this.Parent != null)
            {
                TreeViewItemViewModel item = this.Parent;
                // Walks up the tree to the enclosing WorkflowViewModel. If none is found, no field
                // is listed at all.
                while ((item != null) && !(item is WorkflowViewModel))
                {
                    item = item.Parent;
                }

                if (item != null)
                {
                    Brateria.Enterprise.Core.Settings.Workflow wf = (item as WorkflowViewModel).Workflow;

                    // Only extraction activities whose settings are not the defaults are
                    // considered.
                    List<IActivityContainer> activities = wf.Activities.Where(p => p.ActivityType == ActivityTypes.Extraction && !p.ActivitySettings.IsDefault).ToList();

                    List<ExtractionSettings> extractionSettings = new List<ExtractionSettings>();

                    foreach (var activity in activities)
                    {
                        // An activity counts when wf.HasEndPointActivity accepts it together with
                        // this profile's activity container. A settings object shared by several
                        // activities is taken only once.
                        if (wf.HasEndPointActivity(activity, (this.Parent as BaseProfileSelectViewModel).ActivityContainer) && !extractionSettings.Contains(activity.ActivitySettings))
                        {
                            extractionSettings.Add(activity.ActivitySettings as ExtractionSettings);
                        }
                    }

                    List<IExtractionField> extractionFields = new List<IExtractionField>();

                    foreach (var set in extractionSettings)
                    {
                        // Fields are merged by name ignoring case, and the first activity that
                        // defines a name wins.
                        foreach (var fExtraction in set.ExtractionFields.Where(p => p.FieldType == fieldType))
                        {
                            if (!extractionFields.Any(p => p.Name.Equals(fExtraction.Name, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                extractionFields.Add(fExtraction);
                            }
                        }
                    }

                    foreach (var field in fieldsColl)
                    {
                        // A matched extraction field is removed from the working list, so only
                        // unmatched fields remain for the append step below.
                        var index = extractionFields.FindIndex(p => p.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase));

                        if (index > -1)
                        {
                            observableFieldsColl.Add(new ZoneSelectionFieldViewModel(field, this.Settings, this) { IsApplicable = true });

                            extractionFields.RemoveAt(index);
                        }
                        else
                        {
                            observableFieldsColl.Add(new ZoneSelectionFieldViewModel(field, this.Settings, this) { IsApplicable = false });
                        }
                    }

                    // Each extraction field with no stored entry gets a new ZoneSelectionField
                    // that carries only its name.
                    foreach (var field in extractionFields)
                    {
                        observableFieldsColl.Add(new ZoneSelectionFieldViewModel(new ZoneSelectionField() { Name = field.Name }, this.Settings, this) { IsApplicable = true });
                    }

                    // Writes the newly listed fields back into fieldsColl. For DocumentFields that
                    // list is Settings.DocumentValFields, so merely reading DocumentFields can
                    // change the stored settings.
                    foreach (var field in observableFieldsColl)
                    {
                        var cField = fieldsColl.FirstOrDefault(p => p.Name.Equals(field.Field.Name, StringComparison.InvariantCultureIgnoreCase));
                        if (cField == null)
                        {
                            fieldsColl.Add(field.Field);
                        }
                    }
                }
            }
            else
            {
                foreach (var field in fieldsColl.Where(p => !p.IsDefaultSettings))
                {
                    observableFieldsColl.Add(new ZoneSelectionFieldViewModel(field, this.Settings, this) { IsApplicable = true });
                }
            }
        }

        /// <summary>
        /// Bind the BWListPath property from  <see cref="Settings"/> 
        /// </summary>
        public string BwListsPath
        {
            get { return this.Settings.BwListsPath; }
            set
            {
                // Stores the value when nothing is stored yet or when it differs ignoring case, so
                // a change in letter case alone is not saved. BrowseBWListPath writes through this
                // setter, so a folder picked in the dialog follows the same rule.
                if (this.Settings.BwListsPath == null || !this.Settings.BwListsPath.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.Settings.BwListsPath = value;
                    this.OnPropertyChanged("BwListsPath");
                }
            }
        }

        /// <summary>
        /// Bind the BlacklistGeneralFolder property from  <see cref="Settings"/> 
        /// </summary>
        public string BlacklistGeneralFolder
        {
            get { return this.Settings.BlacklistGeneralFolder; }
            set
            {
                // Same case-insensitive store rule as BwListsPath, also used by
                // BrowseBlacklistGeneralFolder.
                if (this.Settings.BlacklistGeneralFolder == null || !this.Settings.BlacklistGeneralFolder.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.Settings.BlacklistGeneralFolder = value;
                    this.OnPropertyChanged("BlacklistGeneralFolder");
                }
            }
        }

        /// <summary>
        /// Bind the BlacklistGeneralFileNames property from  <see cref="Settings"/> 
        /// </summary>
        public string BlacklistGeneralFileNames
        {
            get { return this.Settings.BlacklistGeneralFileNames; }
            set
            {
                // Same case-insensitive store rule as BwListsPath; a file name list that differs
                // only in casing is kept as stored.
                if (this.Settings.BlacklistGeneralFileNames == null || !this.Settings.BlacklistGeneralFileNames.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.Settings.BlacklistGeneralFileNames = value;
                    this.OnPropertyChanged("BlacklistGeneralFileNames");
                }
            }
        }

        /// <summary>
        /// Bind the LowConfGeneralFolder property from  <see cref="Settings"/> 
        /// </summary>
        public string LowConfGeneralFolder
        {
            get { return this.Settings.LowConfGeneralFolder; }
            set
            {
                // Same case-insensitive store rule as BwListsPath, also used by
                // BrowseLowConfGeneralFolder.
                if (this.Settings.LowConfGeneralFolder == null || !this.Settings.LowConfGeneralFolder.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.Settings.LowConfGeneralFolder = value;
                    this.OnPropertyChanged("LowConfGeneralFolder");
                }
            }
        }

        /// <summary>
        /// Bind the LowConfGeneralFileNames property from  <see cref="Settings"/> 
        /// </summary>
        public string LowConfGeneralFileNames
        {
            get { return this.Settings.LowConfGeneralFileNames; }
            set
            {
                // Same case-insensitive store rule as BwListsPath.
                if (this.Settings.LowConfGeneralFileNames == null || !this.Settings.LowConfGeneralFileNames.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.Settings.LowConfGeneralFileNames = value;
                    this.OnPropertyChanged("LowConfGeneralFileNames");
                }
            }
        }

        /// <summary>
        /// Bind the AllowBatchEditing property from  <see cref="Settings"/> 
        /// </summary>
        public bool AllowBatchEditing
        {
            get { return this.Settings.AllowBatchEditing; }
            // Unlike the path and file name properties above, this setter and the setters below
            // store and notify on every assignment, even when the value is unchanged.
            set { this.Settings.AllowBatchEditing = value; this.OnPropertyChanged("AllowBatchEditing"); }
        }

        /// <summary>
        /// Bind the IsStoreExtInfoUsers property from  <see cref="Settings"/> 
        /// </summary>
        public bool IsStoreExtInfoUsers
        {
            get { return this.Settings.IsStoreExtInfoUsers; }
            set { this.Settings.IsStoreExtInfoUsers = value; this.OnPropertyChanged("IsStoreExtInfoUsers"); }
        }

        /// <summary>
        /// Bind the IsEncryptBinFile property from  <see cref="Settings"/> 
        /// </summary>
        public bool IsEncryptBinFile
        {
            get { return this.Settings.IsEncryptBinFile; }
            set { this.Settings.IsEncryptBinFile = value; this.OnPropertyChanged("IsEncryptBinFile"); }
        }

        /// <summary>
        /// Bind the IsMergeZones property from  <see cref="Settings"/> 
        /// </summary>
        public bool IsMergeZones
        {
            get { return this.Settings.IsMergeZones; }
            set { this.Settings.IsMergeZones = value; this.OnPropertyChanged("IsMergeZones"); }
        }

        /// <summary>
        /// Bind the IsTrainingMode property from  <see cref="Settings"/> 
        /// </summary>
        public bool IsTrainingMode
        {
            get { return this.Settings.IsTrainingMode; }
            set { this.Settings.IsTrainingMode = value; this.OnPropertyChanged("IsTrainingMode"); }
        }

        /// <summary>
        /// Bind the IsDocumentTaggingAutomated property from  <see cref="Settings"/> 
        /// </summary>
        public bool IsDocumentTaggingAutomated
        {
            get { return this.Settings.IsDocumentTaggingAutomated; }
            set { this.Settings.IsDocumentTaggingAutomated = value; this.OnPropertyChanged("IsDocumentTaggingAutomated"); }
        }

        /// <summary>
        /// Bind the ProfileTag property from  <see cref="Settings"/> 
        /// </summary>
        public string ProfileTag
        {
            get { return this.Settings.ProfileTag; }
            set { this.Settings.ProfileTag = value; this.OnPropertyChanged("ProfileTag"); }
        }

        /// <summary>
        /// Bind the ProfileTagExtra property from  <see cref="Settings"/> 
        /// </summary>
        public string ProfileTagExtra
        {
            get { return this.Settings.ProfileTagExtra; }
            set { this.Settings.ProfileTagExtra = value; this.OnPropertyChanged("ProfileTagExtra"); }
        }

        /// <summary>
        /// Bind the DocumentCaption1 property from  <see cref="Settings"/> 
        /// </summary>
        public string DocumentCaption1
        {
            get { return this.Settings.DocumentCaption1; }
            set { this.Settings.DocumentCaption1 = value; this.OnPropertyChanged("DocumentCaption1"); }
        }

        /// <summary>
        /// Bind the DocumentCaption2 property from  <see cref="Settings"/> 
        /// </summary>
        public string DocumentCaption2
        {
            get { return this.Settings.DocumentCaption2; }
            set { this.Settings.DocumentCaption2 = value; this.OnPropertyChanged("DocumentCaption2"); }
        }

        /// <summary>
        /// Bind the MergeZonesLogic property to <see cref="Settings"/>
        /// </summary>
        public MergeZonesLogic MergeZonesLogic
        {
            get { return this.Settings.MergeZonesLogic; }
            set { this.Settings.MergeZonesLogic = value; OnPropertyChanged("MergeZonesLogic"); }
        }

        /// <summary>
        /// Bind the MergeZonesLogic list containing the enum values to the view
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> MergeZonesLogicList
        {
            // Static, so the view can bind the choices without an instance. EnumHelper builds the
            // pairs again on every read; the view pairs them with MergeZonesLogic above.
            get { return EnumHelper.GetAllValuesAndDescriptions<MergeZonesLogic>(); }
        }

        /// <summary>
        /// Bind the ZoneOverlapRestrictionLevel property to <see cref="Settings"/>
        /// </summary>
        public ZoneOverlapRestrictionLevels ZoneOverlapRestrictionLevel
        {
            get { return this.Settings.ZoneOverlapRestrictionLevel; }
            set { this.Settings.ZoneOverlapRestrictionLevel = value; OnPropertyChanged("ZoneOverlapRestrictionLevel"); }
        }

        /// <summary>
        /// Bind the ZoneOverlapRestrictionLevel list containing the enum values to the view
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ZoneOverlapRestrictionLevelsList
        {
            // Static choice list for ZoneOverlapRestrictionLevel, built by EnumHelper on each
            // read.
            get { return EnumHelper.GetAllValuesAndDescriptions<ZoneOverlapRestrictionLevels>(); }
        }

        /// <summary>
        /// Bind the ValidConfidenceLevel property to <see cref="Settings"/>
        /// </summary>
        public ValidConfidenceLevels ValidConfidenceLevel
        {
            get { return this.Settings.ValidConfidenceLevel; }
            set { this.Settings.ValidConfidenceLevel = value; OnPropertyChanged("ValidConfidenceLevel"); }
        }

        /// <summary>
        /// Bind the ValidConfidenceLevel list containing the enum values to the view
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ValidConfidenceLevelsList
        {
            // Static choice list for ValidConfidenceLevel, built by EnumHelper on each read.
            get { return EnumHelper.GetAllValuesAndDescriptions<ValidConfidenceLevels>(); }
        }

        /// <summary>
        /// Bind the ExportQuality property to <see cref="Settings"/>
        /// </summary>
        public ValidationExportQuality ExportQuality
        {
            get { return this.Settings.ExportQuality; }
            set { this.Settings.ExportQuality = value; OnPropertyChanged("ExportQuality"); }
        }

        /// <summary>
        /// Bind the ExportQuality list containing the enum values to the view
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ExportQualityList
        {
            // Static choice list for ExportQuality, built by EnumHelper on each read.
            get { return EnumHelper.GetAllValuesAndDescriptions<ValidationExportQuality>(); }
        }

        /// <summary>
        /// Bind the ConfirmType property to <see cref="Settings"/>
        /// </summary>
        public ValidationConfirmTypes ConfirmType
        {
            get { return this.Settings.ConfirmType; }
            set { this.Settings.ConfirmType = value; OnPropertyChanged("ConfirmType"); }
        }

        /// <summary>
        /// Bind the ConfirmType list containing the enum values to the view
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ConfirmTypesList
        {
            // Static choice list for ConfirmType, built by EnumHelper on each read.
            get { return EnumHelper.GetAllValuesAndDescriptions<ValidationConfirmTypes>(); }
        }

        /// <summary>
        /// Bind the value dictionary used to check the extracted data during description extraction
        /// </summary>
        public BaseDataset SelectedDescriptionValueDictionary
        {
            get
            {
                // A null stored dictionary is shown as the "<None>" placeholder at index 0 of
                // DictionariesList. That placeholder is the same instance on every read, so a
                // bound selector keeps its selection.
                if (Settings.DescriptionValueDictionary == null)
                {
                    return this.DictionariesList.First();
                }
                return Settings.DescriptionValueDictionary;
            }
            set
            {
                if (Settings.DescriptionValueDictionary != value)
                {
                    // The placeholder is recognised by its name ignoring case and stored as null.
                    // Any other choice is cast with as, so a dataset that is not a Dictionary is
                    // stored as null too.
                    if (value.Name.Equals("<None>", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Settings.DescriptionValueDictionary = null;
                    }
                    else
                    {
                        Settings.DescriptionValueDictionary = value as Dictionary;
                    }
                    OnPropertyChanged("SelectedDescriptionValueDictionary");
                }
            }
        }

        /// <summary>
        /// Bind the value dictionary used to check the extracted data during document tagging
        /// </summary>
        public BaseDataset SelectedDocumentTagValueDictionary
        {
            get
            {
                // Uses the same placeholder mapping as SelectedDescriptionValueDictionary.
                if (Settings.DocumentTagValueDictionary == null)
                {
                    return this.DictionariesList.First();
                }
                return Settings.DocumentTagValueDictionary;
            }
            set
            {
                if (Settings.DocumentTagValueDictionary != value)
                {
                    // Uses the same name check and as-cast as SelectedDescriptionValueDictionary;
                    // the placeholder becomes null in Settings.
                    if (value.Name.Equals("<None>", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Settings.DocumentTagValueDictionary = null;
                    }
                    else
                    {
                        Settings.DocumentTagValueDictionary = value as Dictionary;
                    }
                    OnPropertyChanged("SelectedDocumentTagValueDictionary");
                }
            }
        }

        /// <summary>
        /// Bind the list of valie dictionaries that can be selected for description extraction value checking and for document tagging value checking 
        /// </summary>
        public List<BaseDataset> DictionariesList
        {
            get
            {
                if (_dictionariesList == null)
                {
                    // Taken once from DatabasesCollection.Dictionaries, so dictionaries added
                    // later appear only in a new view model. The placeholder goes first so that
                    // First() in both selectors returns it.
                    _dictionariesList = DatabasesCollection.Dictionaries.ToList<BaseDataset>();
                    _dictionariesList.Insert(0, new Dictionary() { Name = "<None>" });
                }
                return _dictionariesList;
            }
        }

        /// <summary>
        /// Bind the command that starts the dialog used to select the location of the exact lists to the view
        /// </summary>
        public DelegateCommand BrowseBWListPathCommand
        {
            get
            {
                if (_browseBWListPathCommand == null)
                {
                    // Always executable; BrowseBWListPath decides the starting folder and stores
                    // the result.
                    _browseBWListPathCommand = new DelegateCommand((object p) => { this.BrowseBWListPath(); }, (object p) => { return true; });
                }
                return _browseBWListPathCommand;
            }
        }

        /// <summary>
        /// Bind the command that starts the dialog used to select the location of the blacklist files to the view
        /// </summary>
        public DelegateCommand BrowseBlacklistGeneralFolderCommand
        {
            get
            {
                if (_browseBlacklistGeneralFolderCommand == null)
                {
                    _browseBlacklistGeneralFolderCommand = new DelegateCommand((object p) => { this.BrowseBlacklistGeneralFolder(); }, (object p) => { return true; });
                }
                return _browseBlacklistGeneralFolderCommand;
            }
        }

        /// <summary>
        /// Bind the command that starts the dialog used to select the location of the low confidence files to the view
        /// </summary>
        public DelegateCommand BrowseLowConfGeneralFolderCommand
        {
            get
            {
                if (_browseLowConfGeneralFolderCommand == null)
                {
                    _browseLowConfGeneralFolderCommand = new DelegateCommand((object p) => { this.BrowseLowConfGeneralFolder(); }, (object p) => { return true; });
                }
                return _browseLowConfGeneralFolderCommand;
            }
        }
        //------------------------ Script editor...
        /// <summary>
        /// Bind the command that starts the dialog with the script editor
        /// </summary>
        public DelegateCommand EditScriptCommand
        {
            get
            {
                if (_editScriptCommand == null)
                {
                    // Enabled only in advanced mode. MainSettings.IsAdvancedMode is read each time
                    // CanExecute is queried, not when the command is created.
                    _editScriptCommand = new DelegateCommand((object p) => { EditScript(); }, (p) => { return MainSettings.IsAdvancedMode; });
                }
                return _editScriptCommand;
            }
        }

        /// <summary>
        /// Bind the command that deletes a field to the view
        /// </summary>
        public DelegateCommand RemoveFieldCommand
        {
            get
            {
                if (_removeFieldCommand == null)
                {
                    // The command parameter picks the field; without one, RemoveField falls back
                    // to the selection. CanExecute depends on the selection either way, and the
                    // SelectedDocumentField setter re-queries it.
                    _removeFieldCommand = new DelegateCommand((object p) => { this.RemoveField(p as ZoneSelectionFieldViewModel); },
                        (object p) => { return SelectedDocumentField != null; }
                        );
                }
                return _removeFieldCommand;
            }
        }

        /// <summary>
        /// Bind the command that moves up a field to the view
        /// </summary>
        public DelegateCommand MoveUpFieldCommand
        {
            get
            {
                if (_moveUpFieldCommand == null)
                {
                    // Moves are made on DocumentFields, and Fields_CollectionChanged copies the
                    // resulting Move change into Settings.DocumentValFields.
                    _moveUpFieldCommand = new DelegateCommand(
                        (object p) => { this.MoveUpField(p as ZoneSelectionFieldViewModel); },
                        (object p) => { return SelectedDocumentField != null; }
                        );
                }
                return _moveUpFieldCommand;
            }
        }

        /// <summary>
        /// Bind the command that moves down a field to the view
        /// </summary>
        public DelegateCommand MoveDownFieldCommand
        {
            get
            {
                if (_moveDownFieldCommand == null)
                {
                    // Same selection-based CanExecute as MoveUpFieldCommand; the lower bound is
                    // checked in MoveDownField.
                    _moveDownFieldCommand = new DelegateCommand(
                        (object p) => { this.MoveDownField(p as ZoneSelectionFieldViewModel); },
                        (object p) => { return SelectedDocumentField != null; }
                        );
                }
                return _moveDownFieldCommand;
            }
        }


        /// <summary>
        /// Bind the command that adds a new button to the view
        /// </summary>
        public DelegateCommand AddButtonCommand
        {
            get
            {
                if (_addButtonCommand == null)
                {
                    // Always available; AddActionButton chooses a name no current button uses.
                    _addButtonCommand = new DelegateCommand((object p) => { AddActionButton(); }, (object p) => { return true; });
                }
                return _addButtonCommand;
            }
        }

        /// <summary>
        /// Bind the command that removes a selected button from the view
        /// </summary>
        public DelegateCommand RemoveButtonCommand
        {
            get
            {
                if (_removeButtonCommand == null)
                {
                    // Enabled only with a selected button; the SelectedActionButton setter
                    // re-queries it.
                    _removeButtonCommand = new DelegateCommand((object p) => { RemoveActionButton(); }, (object p) => { return SelectedActionButton != null; });
                }
                return _removeButtonCommand;
            }
        }

        //------------------------------------------------------------
        //--------------- NON-BINDABLE methods -----------------------
        private void BrowseBWListPath()
        {
            // Opens at the stored folder only when it is set and exists; otherwise BrowseHandler
            // keeps its own starting folder. The choice is stored through the BwListsPath setter,
            // so it is also announced to the view.
            BrowseHandler bHandler = new BrowseHandler();
            if ((!string.IsNullOrWhiteSpace(this.BwListsPath)) && System.IO.Directory.Exists(this.BwListsPath))
            {
                bHandler.InitialDirectory = this.BwListsPath;
            }
            if (bHandler.FolderBrowserDialog())
            {
                this.BwListsPath = bHandler.SelectedLocation;
            }
        }

        private void BrowseBlacklistGeneralFolder()
        {
            // Same flow as BrowseBWListPath, for the blacklist folder.
            BrowseHandler bHandler = new BrowseHandler();
            if ((!string.IsNullOrWhiteSpace(this.BlacklistGeneralFolder)) && System.IO.Directory.Exists(this.BlacklistGeneralFolder))
            {
                bHandler.InitialDirectory = this.BlacklistGeneralFolder;
            }
            if (bHandler.FolderBrowserDialog())
            {
                this.BlacklistGeneralFolder = bHandler.SelectedLocation;
            }
        }

        private void BrowseLowConfGeneralFolder()
        {
            // Same flow as BrowseBWListPath, for the low confidence folder.
            BrowseHandler bHandler = new BrowseHandler();
            if ((!string.IsNullOrWhiteSpace(this.LowConfGeneralFolder)) && System.IO.Directory.Exists(this.LowConfGeneralFolder))
            {
                bHandler.InitialDirectory = this.LowConfGeneralFolder;
            }
            if (bHandler.FolderBrowserDialog())
            {
                this.LowConfGeneralFolder = bHandler.SelectedLocation;
            }
        }

        //-------------------------------------------
        private ScriptEditorViewModel ScriptEditorVm { get; set; }

        private void EditScript()
        {
            //should be the name of the context that will be effective during runtime
            ScriptEditorDialogViewModel vm = new ScriptEditorDialogViewModel(base.ProfileName, "ZoneSelection", "SampleZoneSelection") { PersistDocumentOnSave = false, SaveAsVisibility = Visibility.Collapsed, TestScriptVisibility = Visibility.Collapsed };
            // The dialog gets the profile name together with the ZoneSelection and
            // SampleZoneSelection names, hides Save As and test, and does not persist on save. Its
            // owner is the application's first window, and ShowDialog blocks until the dialog
            // closes.
            ScriptDialog sd = new ScriptDialog
            {
                DataContext = vm,
                Owner = Application.Current.Windows[0] as System.Windows.Controls.ContentControl,
                WindowState = WindowState.Maximized
            };
            sd.ShowDialog();
            if (sd.DialogResult.GetValueOrDefault(false))
            {
                // The edited script is kept only when the dialog ends with OK, for OnSaveAction
                // and OnSaveAsAction to save later. Cancelling keeps a script accepted earlier,
                // so a later save still writes it.
                ScriptEditorVm = vm.ScriptEditorVm;
            }
        }

        /// <summary>
        /// Called by the script dialog when SAVE is pressed
        /// </summary>
        public void OnSaveAction()
        {
            // Writes nothing unless a script was accepted in EditScript.
            if (this.ScriptEditorVm != null)
            {
                ScriptHandler.DocumentSave(this.ScriptEditorVm.Document);
            }
        }

        /// <summary>
        /// Called by the script dialog when SAVE As is pressed
        /// </summary>
        public void OnSaveAsAction(string oldName = "")
        {
            // With an accepted script, saves it under the current profile name. Otherwise a script
            // named "Disabled" (ignoring case) is renamed to the profile name. Any other old name
            // is loaded and saved again under the profile name, with the ZoneSelection and
            // SampleZoneSelection names passed along; the default empty oldName also takes this
            // path.
            if (this.ScriptEditorVm != null)
            {
                ScriptHandler.DocumentSaveAs(this.ScriptEditorVm.Document, this.Settings.Name);
            }
            else
            {
                if (oldName.Equals("Disabled", StringComparison.InvariantCultureIgnoreCase))
                {
                    ScriptHandler.UpdateDocumentName("Disabled", this.Settings.Name, null);
                }
                else
                {
                    //2021.08.09 - 'ZoneSelection' => 'SampleZoneSelection' - the new script is the sample one!
                    ScriptHandler.DocumentLoadAndSaveAs(oldName, "ZoneSelection", "SampleZoneSelection", this.Settings.Name, false);
                }
            }
        }
        //------------------------ Script editor ^

        public ProfileStringSelectViewModel ExtInfoExportViewModel { get; set; }

        /// <summary>
        /// Does the same removal as RemoveField, but always for the selected field.
        /// </summary>
        protected void ClearField()
        {
            if (this.SelectedDocumentField != null)
            {
                Settings.RemoveDocumentField(this.SelectedDocumentField.Name);
                // Raising DocumentFields makes the view read the getter again, which rebuilds the
                // list from Settings.
                this.OnPropertyChanged("DocumentFields");
            }
        }

        private void RemoveField(ZoneSelectionFieldViewModel p)
        {
            // Prefers the command parameter and falls back to the selected field; when both are
            // null, nothing happens.
            var ff = (p == null) ? this.SelectedDocumentField : p;
            if (ff != null)
            {
                Settings.RemoveDocumentField(ff.Name);
                // The view re-reads DocumentFields and rebuilds it without the stored entry. A
                // field that an upstream extraction activity still provides is added back as
                // applicable by that rebuild.
                this.OnPropertyChanged("DocumentFields");
            }
        }

        //2016.09.20 - xtractor restructuring - moving the selected field up/down
        private void MoveUpField(ZoneSelectionFieldViewModel p)
        {
            var ff = (p == null) ? this.SelectedDocumentField : p;
            // Each read of DocumentFields rebuilds it from Settings, so the index comes from the
            // same stored order that Move then works on. Example: a field at index 2 goes to index
            // 1; index 0 stays put, and an unknown name gives -1 and no move.
            int index = DocumentFields.ToList().FindIndex(q => q.Name.Equals(ff.Name, StringComparison.InvariantCultureIgnoreCase));
            if (index > 0)
            {
                DocumentFields.Move(index, index - 1);
            }
        }

        private void MoveDownField(ZoneSelectionFieldViewModel p)
        {
            var ff = (p == null) ? this.SelectedDocumentField : p;
            int index = DocumentFields.ToList().FindIndex(q => q.Name.Equals(ff.Name, StringComparison.InvariantCultureIgnoreCase));
            // Example: with three fields, index 2 is the last one and is not moved, while index 0
            // moves to 1.
            if (index < DocumentFields.Count - 1)
            {
                DocumentFields.Move(index, index + 1);
            }
        }

        /// <summary>
        /// Creates a button whose name is NewButton plus a counter, retrying while any current
        /// button has that name ignoring case. The button is added through ActionButtons, so the
        /// handler also stores it in Settings.ActionButtons.
        /// </summary>
        protected internal void AddActionButton()
        {
            ZoneSelectionActionButton btn = new ZoneSelectionActionButton();
            int i = 1;
            btn.Name = "NewButton1";
            btn.Text = "New Action";
            while (this.ActionButtons.Any(p => p.ButtonName.Equals(btn.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                btn.Name = "NewButton" + i++;
            };
            this.ActionButtons.Add(new ZoneSelectionActionButtonViewModel(btn, Settings, this));
        }

        protected internal void RemoveActionButton()
        {
            // Reports the removal through MessageHandler.SendMessage first. Removing the button
            // from ActionButtons is then mirrored into Settings.ActionButtons by
            // ActionButtons_CollectionChanged.
            Brateria.Enterprise.Common.UI.Gui.MessageHandler.SendMessage.Invoke(string.Format("Action button removed: {0}", this.SelectedActionButton.Name));
            if (SelectedActionButton != null)
            {
                this.ActionButtons.Remove(SelectedActionButton);
            }
            this.OnPropertyChanged("ActionButtons");
        }

        /// <summary>
        /// Calls base functionality
        /// </summary>
        public void ComposeContextMenuTags()
        {
            // Passes false for all four options of the base ComposeContextMenuFields.
            base.ComposeContextMenuFields(false, false, false, false);
        }
    }

}
