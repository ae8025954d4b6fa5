/*
 * Presents one validation profile's settings to the designer as bindable properties, and writes
 * each edit straight into the ValidationSettings object held as the selected profile. Reading the
 * document field, batch field or profile mapping lists rebuilds them each time. The rebuild walks
 * up the tree to the enclosing workflow and merges the stored entries with what the connected
 * upstream extraction or classification activities provide, adding missing entries back into the
 * settings. Action buttons live in an observable collection that is built once, and its change
 * handler copies adds and removes into the settings. Context menu keys come back through
 * RunContext to add or remove buttons or remove fields. Script edits are held after a confirmed
 * dialog and written only when OnSaveAction or OnSaveAsAction runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Application = System.Windows.Application;
using IExtractionField = Brateria.Enterprise.Common.Interfaces.IExtractionField;
using ValidationField = Brateria.Enterprise.Activities.Validation.Settings.ValidationField;
using ValidationProfileMapping = Brateria.Enterprise.Activities.Validation.Settings.ValidationProfileMapping;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels
{
  public class ValidationSettingsViewModel : SettingsProfileViewModel, IScriptViewModel
  {
    #region Overrides

    /// <summary>
    /// The collection fields are created once and reused, so each rebuild clears and refills the
    /// same instance that the view is already bound to.
    /// </summary>
    private RadObservableCollection<ValidationFieldViewModel> _documentFields;
    private ValidationFieldViewModel _selectedDocumentField;
    private RadObservableCollection<ValidationFieldViewModel> _batchFields;
    private ValidationFieldViewModel _selectedBatchField;
    private RadObservableCollection<ValidationProfileMappingViewModel> _profileMappings;
    private ValidationFieldViewModel _selectedProfileMapping;
    private RadObservableCollection<ValidationActionButtonViewModel> _actionButtons;
    private ValidationActionButtonViewModel _selectedActionButton;
    /// <summary>
    /// Dataset lists are filled on first read, with a "&lt;None&gt;" placeholder at index 0, and
    /// then kept for the life of this view model.
    /// </summary>
    private List<BaseDataset> _databasesList;
    private List<BaseDataset> _dictionariesList;
    private DelegateCommand _editScriptCommand;
    private DelegateCommand _editBatchTemplateCommand;
    private DelegateCommand _editDocumentTemplateCommand;

    /// <summary>
    /// Nothing is built here. Every collection is created lazily the first time the view reads it,
    /// so the parent chain is already in place when field merging runs.
    /// </summary>
    public ValidationSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
      : base(selectedProfile, parent)
    {
    }

    /// <summary>
    /// Keeps Settings.ActionButtons in step with the observable collection, so callers only add or
    /// remove view models. Only the first entry of NewItems or OldItems is used, so this handles
    /// single-item changes. Reset changes nothing in the settings, and Move or Replace throws.
    /// </summary>
    void ActionButtons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Add:

          Settings.ActionButtons.Add(((ValidationActionButtonViewModel)e.NewItems[0]).Button);

          break;
        case NotifyCollectionChangedAction.Remove:

          Settings.ActionButtons.Remove((e.OldItems[0] as ValidationActionButtonViewModel).Button);

          break;
        case NotifyCollectionChangedAction.Reset:
          break;
        default:
          throw new Exception("Unhandled actionbuttons observablecollection action: " + e.Action);
      }

      // Raised after every handled add, remove or reset, including Reset, which alters nothing.
      OnPropertyChanged("Name");
    }

    #endregion

    #region Properties

    public ValidationSettings Settings
    {
      // A direct cast, so a selected profile that is not ValidationSettings throws
      // InvalidCastException on any property that reads Settings.
      get { return (ValidationSettings)SelectedProfile; }
      set
      {
        SelectedProfile = value;

        OnPropertyChanged("Settings");
      }
    }

    public RadObservableCollection<ValidationFieldViewModel> DocumentFields
    {
      // Every read rebuilds the list from the settings and the workflow. Notifications are
      // suspended during the clear and refill, so bound controls see one refresh instead of one
      // per item. Raising a change for "DocumentFields" is how other code forces a fresh merge.
      get
      {
        if (_documentFields == null)
        {
          _documentFields = new RadObservableCollection<ValidationFieldViewModel>();
        }
        _documentFields.SuspendNotifications();
        _documentFields.Clear();

        GenerateFieldsCollection(Settings.DocumentValFields, _documentFields, FieldTypes.Document);

        _documentFields.ResumeNotifications();
        return _documentFields;
      }
    }

    public ValidationFieldViewModel SelectedDocumentField
    {
      get { return _selectedDocumentField; }
      // Selecting a document field clears the batch selection through the backing field, so no
      // change is raised for SelectedBatchField. ClearField and the context menu then see at most
      // the latest selection.
      set
      {
        if (_selectedDocumentField != value)
        {
          _selectedDocumentField = value;

          OnPropertyChanged("SelectedDocumentField");
        }

        _selectedBatchField = null;
      }
    }

    public RadObservableCollection<ValidationFieldViewModel> BatchFields
    {
      // Rebuilt on every read in the same way as DocumentFields, but with the batch field list and
      // the Batch field type.
      get
      {
        if (_batchFields == null)
        {
          _batchFields = new RadObservableCollection<ValidationFieldViewModel>();
        }
        _batchFields.SuspendNotifications();
        _batchFields.Clear();

        GenerateFieldsCollection(Settings.BatchValFields, _batchFields, FieldTypes.Batch);

        _batchFields.ResumeNotifications();
        return _batchFields;
      }
    }

    public ValidationFieldViewModel SelectedBatchField
    {
      get { return _selectedBatchField; }
      // Mirror of SelectedDocumentField: setting this clears the document field selection
      // silently.
      set
      {
        if (_selectedBatchField != value)
        {
          _selectedBatchField = value;

          OnPropertyChanged("SelectedBatchField");
        }

        _selectedDocumentField = null;
      }
    }

    public RadObservableCollection<ValidationProfileMappingViewModel> ProfileMappings
    {
      // Rebuilt on every read. In Single mode the refilled collection stays empty because the
      // generator returns at once.
      get
      {
        if (_profileMappings == null)
        {
          _profileMappings = new RadObservableCollection<ValidationProfileMappingViewModel>();
        }
        _profileMappings.SuspendNotifications();
        _profileMappings.Clear();

        GenerateProfileMappingsCollection(_profileMappings);

        _profileMappings.ResumeNotifications();
        return _profileMappings;
      }
    }

    public ValidationFieldViewModel SelectedProfileMapping
    {
      get { return _selectedProfileMapping; }
      set
      {
        if (_selectedProfileMapping != value)
        {
          _selectedProfileMapping = value;

          OnPropertyChanged("SelectedProfileMapping");
        }
      }
    }

    public RadObservableCollection<ValidationActionButtonViewModel> ActionButtons
    {
      // The settings buttons are copied in before the handler is attached. The initial fill
      // therefore does not add each button to Settings.ActionButtons a second time.
      get
      {
        if (_actionButtons == null)
        {
          _actionButtons = new RadObservableCollection<ValidationActionButtonViewModel>();
          foreach (ValidationActionButton button in Settings.ActionButtons)
          {
            _actionButtons.Add(new ValidationActionButtonViewModel(button, Settings, this));
          }

          _actionButtons.CollectionChanged += ActionButtons_CollectionChanged;
        }
        return _actionButtons;
      }
    }

    public ValidationActionButtonViewModel SelectedActionButton
    {
      get { return _selectedActionButton; }
      set
      {
        if (_selectedActionButton != value)
        {
          _selectedActionButton = value;

          OnPropertyChanged("SelectedActionButton");
        }
      }
    }

    /// <summary>
    /// Fills observableFieldsColl with view models for the stored fields of one type and also edits
    /// fieldsColl in place: it drops default-settings entries, rewrites field types, and appends
    /// new fields. With no parent, the stored non-default fields are listed as applicable. With a
    /// parent but no workflow ancestor, nothing is added.
    /// </summary>
    private void GenerateFieldsCollection(List<ValidationField> fieldsColl, RadObservableCollection<ValidationFieldViewModel> observableFieldsColl, FieldTypes fieldType)
    {
      // In Multiple mode the mapped profiles hold the document fields, so the caller's cleared
      // document collection stays empty. Batch fields stay with this profile.
      if (ProfileType == ValidationProfileTypes.Multi && fieldType == FieldTypes.Document)
      {
        return;
      }

      // Entries flagged as default settings are removed from the stored list itself, not just
      // hidden.
      fieldsColl.RemoveAll(p => p.IsDefaultSettings);

      if (Parent != null)
      {
        TreeViewItemViewModel treeParent = Parent;
        // Climbs the tree until it reaches the workflow node, because the activity graph is needed
        // to find which extraction steps feed this profile.
        while (treeParent != null && !(treeParent is WorkflowViewModel))
        {
          treeParent = treeParent.Parent;
        }

        if (treeParent != null)
        {
          Core.Settings.Workflow workflow = (treeParent as WorkflowViewModel).Workflow;

          // Only extraction activities with non-default settings count.
          List<IActivityContainer> extractionActivityContainers =
            workflow.Activities.Where(p =>
              p.ActivityType == ActivityTypes.Extraction &&
              !p.ActivitySettings.IsDefault).ToList();

          List<ExtractionSettings> extractionSettings = new List<ExtractionSettings>();

          foreach (IActivityContainer container in extractionActivityContainers)
          {
            // Keeps extractions for which HasEndPointActivity holds against this profile's own
            // activity container, taken from the parent cast to BaseProfileSelectViewModel.
            // Settings objects already in the list are skipped, so each one is reset and read once
            // even when several containers share it.
            if (workflow.HasEndPointActivity(container, (Parent as BaseProfileSelectViewModel).ActivityContainer))
            {
              if (!extractionSettings.Contains(container.ActivitySettings))
              {
                extractionSettings.Add(container.ActivitySettings as ExtractionSettings);
                (container.ActivitySettings as ExtractionSettings).ResetExtractionFieldsAll();
              }
            }
          }

          // Gathers extraction fields of the requested type across all collected extractions,
          // keeping the first field for each name with a case-insensitive comparison. For example,
          // "Total" and "TOTAL" give one entry.
          List<IExtractionField> fieldsExtraction = new List<IExtractionField>();
          foreach (ExtractionSettings settings in extractionSettings)
          {
            foreach (IExtractionField fExtraction in settings.ExtractionFieldsAll.Where(p => p.FieldType == fieldType))
            {
              if (!fieldsExtraction.Any(p => p.Name.Equals(fExtraction.Name, StringComparison.InvariantCultureIgnoreCase)))
              {
                fieldsExtraction.Add(fExtraction);
              }
            }
          }

          foreach (ValidationField fValidation in fieldsColl)
          {
            // Each stored validation field is matched by name, ignoring case. A match takes the
            // extraction field's type, is marked applicable, and is removed from the pending list
            // so it is not added again below. A field with no match is kept but set to Document
            // and marked not applicable. Example: stored [A, B] and extraction [a, C] give A
            // applicable, B not applicable, and C new.
            int index = fieldsExtraction.FindIndex(p => p.Name.Equals(fValidation.Name, StringComparison.InvariantCultureIgnoreCase));
            if (index > -1)
            {
              //Update the validation field types to match the extraction type
              fValidation.FieldType = fieldsExtraction[index].FieldType;

              observableFieldsColl.Add(new ValidationFieldViewModel(fValidation, Settings, this)
              {
                IsApplicable = true
              });

              fieldsExtraction.RemoveAt(index);
            }
            else
            {
              fValidation.FieldType = FieldTypes.Document;

              observableFieldsColl.Add(new ValidationFieldViewModel(fValidation, Settings, this)
              {
                IsApplicable = false
              });
            }
          }

          //Add any fields from the extraction but not in the validation list
          foreach (IExtractionField fExtraction in fieldsExtraction)
          {
            // Extraction fields left unmatched become new validation fields of the same name and
            // type, marked applicable.
            observableFieldsColl.Add(new ValidationFieldViewModel(new ValidationField
            {
              Name = fExtraction.Name,
              FieldType = fExtraction.FieldType
            }, Settings, this)
            {
              IsApplicable = true
            });
          }

          //Make sure that the list now in the original collection contains any new fields, for new validation settings.
          foreach (ValidationFieldViewModel fieldVM in observableFieldsColl)
          {
            // New fields are appended to the stored list by case-insensitive name, so a first-time
            // profile saves the discovered fields. Existing entries are not duplicated.
            ValidationField field = fieldsColl.FirstOrDefault(p => p.Name.Equals(fieldVM.Field.Name, StringComparison.InvariantCultureIgnoreCase));
            if (field == null)
            {
              fieldsColl.Add(fieldVM.Field);
            }
          }
        }
      }
      else
      {
        // No tree context: only the stored non-default fields are shown, all marked applicable.
        // The filter repeats the earlier RemoveAll.
        foreach (ValidationField field in fieldsColl.Where(p => !p.IsDefaultSettings))
        {
          observableFieldsColl.Add(new ValidationFieldViewModel(field, Settings, this)
          {
            IsApplicable = true
          });
        }
      }
    }

    /// <summary>
    /// Builds one mapping view model per document type in Multi mode and adds missing mappings to
    /// Settings.ProfileMappings. In Single mode it adds nothing.
    /// </summary>
    private void GenerateProfileMappingsCollection(RadObservableCollection<ValidationProfileMappingViewModel> observableFieldsColl)
    {
      if (ProfileType == ValidationProfileTypes.Single)
      {
        return;
      }
      // Mappings with no profile assigned are dropped first. Any document type still in the
      // classification then comes back below as a fresh blank mapping, so unassigned entries are
      // recreated rather than duplicated.
      Settings.ProfileMappings.RemoveAll(p => p.ProfileId == Guid.Empty);

      if (Parent != null)
      {
        TreeViewItemViewModel treeParent = Parent;
        while (treeParent != null && !(treeParent is WorkflowViewModel))
        {
          treeParent = treeParent.Parent;
        }

        if (treeParent != null)
        {
          Core.Settings.Workflow workflow = (treeParent as WorkflowViewModel).Workflow;

          // Finds the classification activities feeding this profile's activity, using the same
          // tree walk and HasEndPointActivity test as the field merge.
          List<IActivityContainer> classificationActivityContainers =
            workflow.Activities.Where(p =>
              p.ActivityType == ActivityTypes.Classification &&
              !p.ActivitySettings.IsDefault).ToList();

          List<Activities.Classification.Settings.ClassificationSettings> classificationSettings =
            new List<Activities.Classification.Settings.ClassificationSettings>();

          foreach (IActivityContainer container in classificationActivityContainers)
          {
            if (workflow.HasEndPointActivity(container, (Parent as BaseProfileSelectViewModel).ActivityContainer))
            {
              if (!classificationSettings.Contains(container.ActivitySettings))
              {
                classificationSettings.Add(container.ActivitySettings as Activities.Classification.Settings.ClassificationSettings);
              }
            }
          }

          // "Unclassified" is always a candidate document type, even when no classification
          // activity is found.
          List<string> docTypeList = new List<string>
          {
            "Unclassified"
          };

          foreach (Activities.Classification.Settings.ClassificationSettings settings in classificationSettings)
          {
            foreach (DocumentType type in settings.DocumentTypes)
            {
              // Removing a name before adding it keeps one copy of each document type across all
              // classifications, ignoring case. The last occurrence decides its position.
              docTypeList.RemoveAll(p => p.Equals(type.Name, StringComparison.InvariantCultureIgnoreCase));
              docTypeList.Add(type.Name);
            }
          }

          // Every stored mapping is shown, including mappings whose document type no longer
          // appears in any classification. Its type is removed from the candidates so it gets no
          // second mapping.
          foreach (ValidationProfileMapping profileMap in Settings.ProfileMappings)
          {
            docTypeList.RemoveAll(p => p.Equals(profileMap.DocumentType, StringComparison.InvariantCultureIgnoreCase));
            observableFieldsColl.Add(new ValidationProfileMappingViewModel(profileMap, Settings, this));
          }

          //Add any document types from the classification that have no mapping yet
          foreach (string docType in docTypeList)
          {
            // Example: classification types Invoice and Receipt plus one stored Invoice mapping
            // give new blank mappings for Unclassified and Receipt.
            ValidationProfileMapping profileMap = new ValidationProfileMapping
            {
              DocumentType = docType
            };
            Settings.ProfileMappings.Add(profileMap);
            observableFieldsColl.Add(new ValidationProfileMappingViewModel(profileMap, Settings, this));
          }
        }
      }
      else
      {
        // Without a parent, the stored mappings are shown as they are, and blank ones are not
        // removed.
        foreach (ValidationProfileMapping profileMap in Settings.ProfileMappings)
        {
          observableFieldsColl.Add(new ValidationProfileMappingViewModel(profileMap, Settings, this));
        }
      }
    }

    public Boolean AllowUnmappedDocuments
    {
      get { return Settings.AllowUnmappedDocuments; }
      set
      {
        Settings.AllowUnmappedDocuments = value;

        OnPropertyChanged("AllowUnmappedDocuments");
      }
    }

    public Boolean PartialRelease
    {
      get { return Settings.PartialRelease; }
      set
      {
        Settings.PartialRelease = value;

        OnPropertyChanged("PartialRelease");
      }
    }

    public Boolean IsRetainExecutedLocators
    {
      get { return Settings.IsRetainExecutedLocators; }
      set
      {
        Settings.IsRetainExecutedLocators = value;

        OnPropertyChanged("IsRetainExecutedLocators");
      }
    }

    public string ProfileTag
    {
      get { return Settings.ProfileTag; }
      set
      {
        Settings.ProfileTag = value;

        OnPropertyChanged("ProfileTag");
      }
    }

    public string ProfileTagExtra
    {
      get { return Settings.ProfileTagExtra; }
      set
      {
        Settings.ProfileTagExtra = value;

        OnPropertyChanged("ProfileTagExtra");
      }
    }

    public string BatchHeader
    {
      get { return Settings.BatchHeader; }
      set
      {
        Settings.BatchHeader = value;

        OnPropertyChanged("BatchHeader");
      }
    }

    public string DocumentCaption1
    {
      get { return Settings.DocumentCaption1; }
      set
      {
        Settings.DocumentCaption1 = value;

        OnPropertyChanged("DocumentCaption1");
      }
    }

    public string DocumentCaption2
    {
      get { return Settings.DocumentCaption2; }
      set
      {
        Settings.DocumentCaption2 = value;

        OnPropertyChanged("DocumentCaption2");
      }
    }

    public string DocumentCaption3
    {
      get { return Settings.DocumentCaption3; }
      set
      {
        Settings.DocumentCaption3 = value;

        OnPropertyChanged("DocumentCaption3");
      }
    }

    public CloseBatchDialogLogic CloseBatchDialogLogic
    {
      get { return Settings.CloseBatchDialogLogic; }
      set
      {
        Settings.CloseBatchDialogLogic = value;

        OnPropertyChanged("CloseBatchDialogLogic");
      }
    }

    public IEnumerable<KeyValuePair<string, string>> CloseBatchDialogLogicList
    {
      get
      {
        // Pairs of each enum value and its description, for binding a selection list. The other
        // ...List properties work the same way.
        return EnumHelper.GetAllValuesAndDescriptions<CloseBatchDialogLogic>();
      }
    }

    public ValidationExportQuality ExportQuality
    {
      get { return Settings.ExportQuality; }
      set
      {
        Settings.ExportQuality = value;

        OnPropertyChanged("ExportQuality");
      }
    }

    public IEnumerable<KeyValuePair<string, string>> ExportQualityList
    {
      get
      {
        return EnumHelper.GetAllValuesAndDescriptions<ValidationExportQuality>();
      }
    }

    /// <summary>
    /// The visibility properties below are computed from this value, so the setter raises their
    /// changes too.
    /// </summary>
    public InvalidValidationActions InvalidValidationAction
    {
      get { return Settings.InvalidValidationAction; }
      set
      {
        Settings.InvalidValidationAction = value;

        OnPropertyChanged("InvalidValidationAction");
        OnPropertyChanged("ValidationModuleVisibility");
        OnPropertyChanged("EditDocumentTemplateVisibility");
      }
    }

    public IEnumerable<KeyValuePair<string, string>> InvalidValidationActionsList
    {
      get
      {
        return EnumHelper.GetAllValuesAndDescriptions<InvalidValidationActions>();
      }
    }

    public ValidationProfileTypes ProfileType
    {
      get { return Settings.ProfileType; }
      // Switching type removes the data the other mode owns. Single clears every profile mapping.
      // Multi clears the document fields and replaces the document template with a new empty one.
      // Switching back does not restore them.
      set
      {
        Settings.ProfileType = value;

        OnPropertyChanged("ProfileType");
        OnPropertyChanged("ProfileTypeSingleVisibility");
        OnPropertyChanged("ProfileTypeMultiVisibility");
        OnPropertyChanged("EditDocumentTemplateVisibility");

        switch (value)
        {
          case ValidationProfileTypes.Single:
            Settings.ProfileMappings.Clear();

            break;

          case ValidationProfileTypes.Multi:
            Settings.DocumentValFields.Clear();
            Settings.DocumentTemplate = new ValidationFormTemplate();

            break;
        }
      }
    }

    public IEnumerable<KeyValuePair<string, string>> ProfileTypesList
    {
      get
      {
        return EnumHelper.GetAllValuesAndDescriptions<ValidationProfileTypes>();
      }
    }

    public Visibility ProfileTypeSingleVisibility
    {
      get
      {
        return ProfileType == ValidationProfileTypes.Single ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    public Visibility ProfileTypeMultiVisibility
    {
      get
      {
        return ProfileType == ValidationProfileTypes.Multi ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Validation module options are hidden only when invalid documents are sent to error.
    /// </summary>
    public Visibility ValidationModuleVisibility
    {
      get
      {
        return InvalidValidationAction == InvalidValidationActions.SendToError ? Visibility.Collapsed : Visibility.Visible;
      }
    }

    public Visibility EditDocumentTemplateVisibility
    {
      get
      {
        // The document template editor needs both conditions: the action is not SendToError, and
        // the profile is Single, because Multi profiles have no document template of their own.
        return InvalidValidationAction != InvalidValidationActions.SendToError && ProfileType == ValidationProfileTypes.Single ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    public BaseDataset SelectedDescriptionValueDictionary
    {
      // When no dictionary is set, the "<None>" placeholder at index 0 of DictionariesList is
      // returned, so the selector always shows an item.
      get
      {
        if (Settings.DescriptionValueDictionary == null)
        {
          return DictionariesList.First();
        }
        else
        {
          return Settings.DescriptionValueDictionary;
        }
      }
      set
      {
        if (Settings.DescriptionValueDictionary != value)
        {
          // Choosing the placeholder, matched by its name, stores null. Any other value is cast
          // with "as", so a dataset that is not a Dictionary also ends up as null.
          if (value.Name.Equals("<None>"))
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

    public BaseDataset SelectedResourceDatabase
    {
      get
      {
        // Same placeholder rule as the dictionary selector, backed by DatabasesList.
        if (Settings.ResourceDatabase == null)
        {
          return DatabasesList.First();
        }
        else
        {
          return Settings.ResourceDatabase;
        }
      }
      set
      {
        if (Settings.ResourceDatabase != value)
        {
          if (value.Name.Equals("<None>"))
          {
            Settings.ResourceDatabase = null;
          }
          else
          {
            // The "as" cast stores null for any dataset that is not a LocalDatabase.
            Settings.ResourceDatabase = value as LocalDatabase;
          }

          OnPropertyChanged("SelectedResourceDatabase");
        }
      }
    }

    public List<BaseDataset> DatabasesList
    {
      get
      {
        if (_databasesList == null)
        {
          // ToList makes a copy, so databases added to DatabasesCollection after the first read do
          // not appear in this instance.
          _databasesList = DatabasesCollection.LocalDatabases.ToList();
          _databasesList.Insert(0, new LocalDatabase { Name = "<None>" });
        }

        return _databasesList;
      }
    }

    public List<BaseDataset> DictionariesList
    {
      get
      {
        if (_dictionariesList == null)
        {
          // Copied once with the "<None>" placeholder first, like DatabasesList.
          _dictionariesList = DatabasesCollection.Dictionaries.ToList();
          _dictionariesList.Insert(0, new Dictionary { Name = "<None>" });
        }

        return _dictionariesList;
      }
    }

    public DelegateCommand EditScriptCommand
    {
      // The command can run only while the main settings are in advanced mode. The template
      // commands below can always run.
      get { return _editScriptCommand ?? (_editScriptCommand = new DelegateCommand(p => EditScript(), p => MainViewModels.MainViewModels.MainSettings.IsAdvancedMode)); }
    }

    public DelegateCommand EditBatchTemplateCommand
    {
      get { return _editBatchTemplateCommand ?? (_editBatchTemplateCommand = new DelegateCommand(p => OpenValidationEditor(FieldTypes.Batch), p => true)); }
    }

    public DelegateCommand EditDocumentTemplateCommand
    {
      get { return _editDocumentTemplateCommand ?? (_editDocumentTemplateCommand = new DelegateCommand(p => OpenValidationEditor(FieldTypes.Document), p => true)); }
    }

    /// <summary>
    /// Shows the validation form editor for the batch or document template modally, maximized and
    /// owned by the application's first window. The dialog view model is disposed once the dialog
    /// closes.
    /// </summary>
    private void OpenValidationEditor(FieldTypes type)
    {
      ValidationEditorDialogViewModel vm = new ValidationEditorDialogViewModel(Settings, type);

      ValidationEditorDialog window = new ValidationEditorDialog
      {
        WindowState = WindowState.Maximized,
        Owner = Application.Current.Windows[0],
        DataContext = vm
      };

      window.ShowDialog();

      vm.Dispose();
    }

    #endregion

    #region Methods

    #region IScriptViewModel implementation

    private ScriptEditorViewModel ScriptEditorVm { get; set; }

    private void EditScript()
    {
      // Opens the script for this profile's name in the "Validation" category, with
      // "SampleValidation" as the sample. PersistDocumentOnSave is off, and Save As and Test are
      // hidden, so the dialog itself writes nothing.
      ScriptEditorDialogViewModel vm = new ScriptEditorDialogViewModel(ProfileName, "Validation", "SampleValidation")
      {
        PersistDocumentOnSave = false,
        SaveAsVisibility = Visibility.Collapsed,
        TestScriptVisibility = Visibility.Collapsed
      };

      ScriptDialog editorDlg = new ScriptDialog
      {
        DataContext = vm,
        Owner = Application.Current.Windows[0],
        WindowState = WindowState.Maximized
      };

      editorDlg.ShowDialog();

      // The editor view model is kept only when the dialog returns true. Cancelling leaves edits
      // accepted in an earlier session in place. Writing happens later in OnSaveAction or
      // OnSaveAsAction.
      if (editorDlg.DialogResult.GetValueOrDefault(false))
      {
        ScriptEditorVm = vm.ScriptEditorVm;
      }
    }

    /// <summary>
    /// Writes the script only if an edit was accepted in this session. Otherwise the stored script
    /// is left as it is.
    /// </summary>
    public void OnSaveAction()
    {
      if (ScriptEditorVm != null)
      {
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
      }
    }

    /// <summary>
    /// Saves the held editor document under the current Settings.Name. With no held edit, the
    /// existing script follows the profile name instead: a document named "Disabled" is renamed,
    /// and any other oldName is loaded from the Validation category and saved under the new name.
    /// </summary>
    public void OnSaveAsAction(string oldName = "")
    {
      if (ScriptEditorVm != null)
      {
        ScriptHandler.DocumentSaveAs(ScriptEditorVm.Document, Settings.Name);
      }
      else
      {

        if (oldName.Equals("Disabled"))
        {
          ScriptHandler.UpdateDocumentName("Disabled", Settings.Name);
        }
        else
        {
          ScriptHandler.DocumentLoadAndSaveAs(oldName, "Validation", "SampleValidation", Settings.Name, false);
        }
      }
    }

    #endregion

    /// <summary>
    /// Removes the selected field from the settings by name. It then raises the list's change so
    /// the getter rebuilds from the updated settings.
    /// </summary>
    protected void ClearField()
    {
      if (SelectedDocumentField != null)
      {
        Settings.RemoveDocumentField(SelectedDocumentField.Name);

        OnPropertyChanged("DocumentFields");
      }

      if (SelectedBatchField != null)
      {
        Settings.RemoveBatchField(SelectedBatchField.Name);

        OnPropertyChanged("BatchFields");
      }
    }

    /// <summary>
    /// Finds a free default name by counting up. Example: with NewButton1 and NewButton2 taken, the
    /// loop first sets NewButton1 again (i becomes 2), then NewButton2, then NewButton3, which is
    /// free. Names are compared case-sensitively.
    /// </summary>
    protected internal void AddActionButton()
    {
      ValidationActionButton btn = new ValidationActionButton();

      Int32 i = 1;

      btn.Name = "NewButton1";
      btn.Text = "New Action";

      while (ActionButtons.Any(p => p.ButtonName.Equals(btn.Name)))
      {
        btn.Name = "NewButton" + i++.ToString();
      }

      // Adding to the observable collection triggers ActionButtons_CollectionChanged, which puts
      // the button into Settings.ActionButtons.
      ActionButtons.Add(new ValidationActionButtonViewModel(btn, Settings, this));
    }

    protected internal void RemoveActionButton()
    {
      if (SelectedActionButton != null)
      {
        MessageHandler.SendMessage("Field removed: " + SelectedActionButton.Name);

        // Removal also passes through ActionButtons_CollectionChanged, which takes the button out
        // of the settings. The ActionButtons change below is raised even when nothing was
        // selected.
        ActionButtons.Remove(SelectedActionButton);
      }

      OnPropertyChanged("ActionButtons");
    }

    public override void ComposeContextMenu()
    {
      ContextMenuItems.Clear();

      // Offers a single REMOVE entry, enabled only while a document or batch field is selected.
      // The key is routed back through RunContext to ClearField.
      ContextMenuItems.Add(new ContextMenuItem("REMOVE", Properties.Resources.ContextMenu_RemoveFIeld, RunContextCommand, SelectedBatchField != null || SelectedDocumentField != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
    }

    public void ComposeContextMenuTags()
    {
      ComposeContextMenuFields(false, false);
    }

    public void ComposeContextMenuActionButtons()
    {
      ContextMenuItems.Clear();

      // Add is always enabled. Remove is enabled only with a selected button. Both keys are
      // handled in RunContext.
      ContextMenuItems.Add(new ContextMenuItem("ADDBUTTON", Properties.Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
      ContextMenuItems.Add(new ContextMenuItem("REMOVEBUTTON", Properties.Resources.ContextMenu_Remove, RunContextCommand, SelectedActionButton != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
    }

    protected override void RunContext(string param)
    {
      // Keys are upper-cased, so matching ignores case. Keys not handled here go to the base
      // class.
      switch (param.ToUpper())
      {
        case "REMOVE":
          ClearField();
          break;
        case "REMOVEBUTTON":
          RemoveActionButton();
          break;
        case "ADDBUTTON":
          AddActionButton();
          break;
        default:
          base.RunContext(param);
          break;
      }
    }

    #endregion
  }
}
