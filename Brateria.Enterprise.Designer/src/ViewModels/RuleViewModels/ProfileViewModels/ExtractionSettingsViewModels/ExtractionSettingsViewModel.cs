/*
 * Presents an extraction settings profile in the designer as one list of fields that merges the
 * profile's own fields with those inherited from its chain of parent profiles. RefreshFields
 * rebuilds that list, and Fields_CollectionChanged copies later add, move and remove edits back
 * into Settings.ExtractionFields. Commands and context menu entries add, copy, remove, override,
 * clear and reorder fields. They also open a script editor, whose confirmed result is written by
 * OnSaveAction or OnSaveAsAction. ProcessTestFile runs an extraction on a test file against a
 * clone of the settings plus the inherited fields and reports the results.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels
{
  public class ExtractionSettingsViewModel : SettingsProfileViewModel, IExtractionSettingsViewModel, IScriptViewModel
  {
    private ExtractionFieldViewModel _selectedField;
    /// <summary>
    /// Created by the Fields getter, which also attaches Fields_CollectionChanged; methods that use
    /// the field directly first touch Fields, so it is not null when they reach it.
    /// </summary>
    private RadObservableCollection<IExtractionFieldViewModel> _fields;
    private List<SettingsProfile> _parentProfilesList;
    private DelegateCommand _addFieldCommand;
    private DelegateCommand _removeFieldCommand;
    private DelegateCommand _moveUpFieldCommand;
    private DelegateCommand _moveDownFieldCommand;
    private DelegateCommand _editScriptCommand;
    /// <summary>
    /// Set by EditScript only when the dialog is confirmed and cleared otherwise, so the save
    /// actions write only confirmed script edits.
    /// </summary>
    private ScriptEditorViewModel ScriptEditorVm { get; set; }

    public ExtractionSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
    {
      Name = "Extraction";
      // Fills Fields from the parent chain and the profile's own fields as soon as the profile is
      // known.
      RefreshFields();
    }

    /// <summary>
    /// Keeps the profile's own field list in step with the view list, using only the first new or
    /// old item, so one-item changes are expected. Inherited fields are never written into
    /// Settings.ExtractionFields. For Add and Move, the model position is the view position minus
    /// the number of inherited entries, clamped to zero. For example, with three inherited fields
    /// and own fields A and B, B at view index 4 goes to model index 1. Removing the field before
    /// inserting it stops a field that is already in the list from being duplicated.
    /// </summary>
    private void Fields_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
        case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
          if (((ExtractionFieldViewModel)e.NewItems[0]).IsInherited)
            break;
          var inheritedFields = _fields.Count(p => p.IsInherited);
          var index = _fields.IndexOf((ExtractionFieldViewModel)e.NewItems[0]) - inheritedFields;
          Settings.ExtractionFields.Remove(((ExtractionFieldViewModel)e.NewItems[0]).ExtractionField);
          Settings.ExtractionFields.Insert(Math.Max(index, 0), ((ExtractionFieldViewModel)e.NewItems[0]).ExtractionField);
          break;
        case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
          Settings.ExtractionFields.Remove((e.OldItems[0] as ExtractionFieldViewModel).ExtractionField);
          break;
        // Clear raises Reset, and it is ignored here, so rebuilding the view leaves the model list
        // untouched.
        case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
          break;
        default:
          // Any other action, such as Replace from an indexer set, throws.
          throw new Exception("Unhandled extractionfields observablecollection action: " + e.Action);
      }
      OnPropertyChanged("Name");
    }

    public ExtractionSettings Settings
    {
      // The base profile must be an ExtractionSettings, or every member that reads Settings fails
      // on the cast.
      get { return (ExtractionSettings)SelectedProfile; }
      set
      {
        SelectedProfile = value;
        OnPropertyChanged("Settings");
      }
    }

    public bool IsRetainExecutedLocators
    {
      get { return Settings.IsRetainExecutedLocators; }
      set
      {
        Settings.IsRetainExecutedLocators = value;
        OnPropertyChanged("IsRetainExecutedLocators");
      }
    }

    public RadObservableCollection<IExtractionFieldViewModel> Fields
    {
      get
      {
        if (_fields == null)
        {
          _fields = new RadObservableCollection<IExtractionFieldViewModel>();
          _fields.CollectionChanged += Fields_CollectionChanged;
        }
        return _fields;
      }
    }

    public ExtractionFieldViewModel SelectedField
    {
      get { return _selectedField; }
      set
      {
        if (_selectedField == value) return;
        _selectedField = value;
        // The two proxy properties below read the selected field, so they are raised here as well,
        // and the three commands recheck their SelectedField condition.
        OnPropertyChanged("SelectedField");
        OnPropertyChanged("SelectedFieldFixedValue");
        OnPropertyChanged("SelectedFieldDefaultValue");
        RemoveFieldCommand.InvalidateCanExecute();
        MoveDownFieldCommand.InvalidateCanExecute();
        MoveUpFieldCommand.InvalidateCanExecute();
      }
    }
    public string SelectedFieldFixedValue
    {
      // Returns null when no field is selected, and the setter below does nothing in that case.
      get { return _selectedField?.FixedValue; }
      set
      {
        if (_selectedField != null && _selectedField.FixedValue != value)
        {
          _selectedField.FixedValue = value;
          OnPropertyChanged("SelectedFieldFixedValue");
        }
      }
    }

    public string SelectedFieldDefaultValue
    {
      get { return _selectedField?.DefaultValue; }
      set
      {
        if (_selectedField != null && _selectedField.DefaultValue != value)
        {
          _selectedField.DefaultValue = value;
          OnPropertyChanged("SelectedFieldDefaultValue");
        }
      }
    }

    public override Visibility UseExistingRecogFilesVisibility => Visibility.Visible;

    public SettingsProfile SelectedParentProfile
    {
      get
      {
        // With no parent set, the "<None>" placeholder at index 0 of the list is shown.
        if (Settings.ParentProfile == null)
          return ParentProfilesList.First();
        return Settings.ParentProfile as SettingsProfile;
      }
      set
      {
        if (Settings.ParentProfile != value)
        {
          // The placeholder is matched by name, not by Id, and choosing it stores Guid.Empty as
          // the parent Id. The value must not be null.
          if (value.Name.Equals("<None>"))
            Settings.ParentProfileId = Guid.Empty;
          else
          {
            Settings.ParentProfileId = value.Id;
            OnPropertyChanged("SelectedParentProfile");
          }
          // Rebuilds Fields after any parent change, reading Settings.ParentProfile again.
          RefreshFields();
        }
      }
    }

    public List<SettingsProfile> ParentProfilesList
    {
      get
      {
        if (_parentProfilesList == null)
        {
          // Default profiles, this profile itself and the profiles that already inherit from it
          // are left out, so a profile cannot pick itself or close a loop of parents. The list is
          // built once and then cached.
          _parentProfilesList =
            Core.Settings.ProfilesCollection.ExtractionSettingsProfiles
            .Where(p => !p.IsDefault && p.Id != SelectedProfile.Id && !InheritsFromThis(p as IExtractionSettings))
            .OrderBy(p => p.Name)
            .ToList();
          // The placeholder is a new, unsaved ExtractionSettings that exists only to show "no
          // parent" in the list.
          _parentProfilesList.Insert(0, new ExtractionSettings { Name = "<None>" });
        }
        return _parentProfilesList;
      }
    }

    /// <summary>
    /// Walks up the given profile's parents and returns true when one of them has this profile's
    /// Id. For example, if C's parent is B and B's parent is this profile, C is left out of the
    /// parent list.
    /// </summary>
    private bool InheritsFromThis(IExtractionSettings profile)
    {
      // Bounded by the number of profiles, so a loop already stored among other profiles ends.
      var remaining = Core.Settings.ProfilesCollection.ExtractionSettingsProfiles.Count;
      for (var parent = profile?.ParentProfile; parent != null && remaining-- > 0; parent = parent.ParentProfile)
        if ((parent as SettingsProfile)?.Id == SelectedProfile.Id)
          return true;
      return false;
    }

    public DelegateCommand AddFieldCommand
    {
      get
      {
        if (_addFieldCommand == null)
        {
          // Adding is always enabled.
          _addFieldCommand = new DelegateCommand(
            p => AddField(),
            p => true);
        }
        return _addFieldCommand;
      }
    }

    public DelegateCommand RemoveFieldCommand
    {
      get
      {
        if (_removeFieldCommand == null)
        {
          _removeFieldCommand = new DelegateCommand(
            p => RemoveField(),
            p => SelectedField != null);
        }
        return _removeFieldCommand;
      }
    }

    public DelegateCommand MoveUpFieldCommand
    {
      get
      {
        if (_moveUpFieldCommand == null)
        {
          _moveUpFieldCommand = new DelegateCommand(
            p => MoveUpField(p as ExtractionFieldViewModel),
            p => SelectedField != null);
        }
        return _moveUpFieldCommand;
      }
    }

    public DelegateCommand MoveDownFieldCommand
    {
      get
      {
        if (_moveDownFieldCommand == null)
        {
          _moveDownFieldCommand = new DelegateCommand(
            p => MoveDownField(p as ExtractionFieldViewModel),
            p => SelectedField != null);
        }
        return _moveDownFieldCommand;
      }
    }

    public DelegateCommand EditScriptCommand
    {
      get
      {
        if (_editScriptCommand == null)
        {
          _editScriptCommand = new DelegateCommand(p =>
              EditScript(),
              p => MainViewModels.MainViewModels.MainSettings.IsAdvancedMode);
        }
        return _editScriptCommand;
      }
    }

    /// <summary>
    /// Picks the first free "&lt;New Field n&gt;" name, starting at 1: if names 1 and 2 exist, the
    /// loop tries 1, 2, then 3. Names are compared case-sensitively here, while RefreshFields
    /// matches names case-insensitively. Adding to _fields fires Fields_CollectionChanged, which
    /// inserts the new field into Settings.ExtractionFields.
    /// </summary>
    protected internal void AddField()
    {
      var settings = new ExtractionField();
      var suffix = 1;
      settings.Name = "<New Field " + (suffix++) + ">";
      while (Fields.Any(p => p.Name.Equals(settings.Name)))
        settings.Name = "<New Field " + (suffix++) + ">";
      _fields.Add(new ExtractionFieldViewModel(settings, Settings.ExtractionFields, this));
      MessageHandler.SendMessage(Resources.Message_Account_Added);
    }

    /// <summary>
    /// Copies the selected field under the first free name "&lt;name&gt; - Copy&lt;n&gt;", for
    /// example "Total - Copy1" while "Total" exists. The copy gets a new Id so it differs from its
    /// source.
    /// </summary>
    protected internal void CopyField()
    {
      if (SelectedField == null) return;
      var settings = ObjectCopier.Clone((ExtractionField)SelectedField.ExtractionField);
      var suffix = 1;
      var baseName = settings.Name;
      while (Fields.Any(p => p.Name.Equals(settings.Name)))
        settings.Name = baseName + " - Copy" + (suffix++);
      // Without a fresh Id the copy would keep the source field's Id.
      settings.Id = Guid.NewGuid();
      _fields.Add(new ExtractionFieldViewModel(settings, Settings.ExtractionFields, this));
      MessageHandler.SendMessage(Resources.Message_Account_Added);
    }

    protected internal void RemoveField()
    {
      MessageHandler.SendMessage("Field removed: " + SelectedField.Name);
      if (SelectedField != null)
      {
        // Removing from _fields fires Fields_CollectionChanged, which removes the model field from
        // Settings.ExtractionFields.
        _fields.Remove(SelectedField);
      }
      OnPropertyChanged("Fields");
    }

    /// <summary>
    /// Replaces an inherited field with an editable own copy. Removing it from the view leaves the
    /// parent's model alone. The clone, with its search type set to Disabled, is appended and so
    /// written into Settings.ExtractionFields by the collection handler. The new view model is not
    /// flagged IsOverridden here; RefreshFields sets that flag when it next matches the name
    /// against a parent field.
    /// </summary>
    protected void OverrideField()
    {
      if (SelectedField == null) return;
      ExtractionFieldViewModel oldField = SelectedField;
      _fields.Remove(SelectedField);

      oldField.IsInherited = false;
      var newField = new ExtractionFieldViewModel(Common.ObjectCopier.Clone(oldField.ExtractionField as ExtractionField),
        Settings.ExtractionFields, this);
      newField.ExtractionField.SetSearchType(SearchTypes.Disabled);
      _fields.Add(newField);

      OnPropertyChanged("Fields");
    }

    /// <summary>
    /// Resets the selected field's values to their empty defaults. The context menu enables CLEAR
    /// only for a selected field that is not inherited.
    /// </summary>
    protected void ClearField()
    {
      SelectedField.SearchType = SearchTypes.Disabled;
      SelectedField.FixedValue = "";
      SelectedField.DefaultValue = "";
      SelectedField.Description = "";
      SelectedField.IsRequired = false;
      SelectedField.DistinctValues = false;
      SelectedField.MaxAlternatives = 1;
      SelectedField.AlternativeIndex = 1;

    }

    private void MoveUpField(ExtractionFieldViewModel p)
    {
      var field = p ?? SelectedField;
      var index = Fields.IndexOf(field);
      // IndexOf returns -1 for a field not in the list, and that also leaves the order unchanged.
      // Move raises a Move action, which Fields_CollectionChanged copies into the model order.
      if (index > 0)
        Fields.Move(index, index - 1);
    }

    private void MoveDownField(ExtractionFieldViewModel p)
    {
      var field = p ?? SelectedField;
      var index = Fields.IndexOf(field);
      // At the last position nothing moves.
      if (index < Fields.Count - 1)
        Fields.Move(index, index + 1);
    }

    private ScriptEditorDialogViewModel CreateScriptEditor()
    {
      // The same name and the "Extraction" and "SampleExtraction" values are passed to
      // DocumentLoadAndSaveAs in OnSaveAsAction.
      return new ScriptEditorDialogViewModel(ProfileName, "Extraction", "SampleExtraction")
      {
        PersistDocumentOnSave = true,
        SaveAsVisibility = Visibility.Collapsed,
        TestScriptVisibility = Visibility.Collapsed
      };
    }

    /// <summary>
    /// Shows the editor as a maximized modal dialog owned by the application's first window.
    /// </summary>
    private void EditScript()
    {
      var dialogVm = CreateScriptEditor();
      var dialog = new ScriptDialog
      {
        DataContext = dialogVm,
        Owner = Application.Current.Windows[0],
        WindowState = WindowState.Maximized
      };
      dialog.ShowDialog();
      if (dialog.DialogResult == true)
      {
        ScriptEditorVm = dialogVm.ScriptEditorVm;
      }
      else
      {
        ScriptEditorVm = null;
      }
    }

    public void OnSaveAction()
    {
      if (ScriptEditorVm != null)
      {
        ScriptHandler.DocumentSave(ScriptEditorVm.Document);
      }
    }


    /// <summary>
    /// Chooses one of three ways to save the script under the profile's current name. With a
    /// confirmed editor, that document is saved. When oldName is "Disabled", the document is
    /// renamed. Otherwise the document stored under oldName is loaded and saved again, which also
    /// covers the default empty oldName.
    /// </summary>
    public void OnSaveAsAction(string oldName = "")
    {
      if (ScriptEditorVm != null)
        ScriptHandler.DocumentSaveAs(ScriptEditorVm.Document, Settings.Name);
      else if (oldName.Equals("Disabled"))
        ScriptHandler.UpdateDocumentName("Disabled", Settings.Name);
      else
        ScriptHandler.DocumentLoadAndSaveAs(oldName, "Extraction", "SampleExtraction", Settings.Name);
    }

    /// <summary>
    /// Notifications are suspended so the rebuild does not fire the handler once per item. Parents
    /// are visited nearest first, and a field is added only if no field with that name, ignoring
    /// case, is already present, so the nearest parent wins. For example, if parent P has Date and
    /// grandparent G has Date and Total, the list gets P's Date and then G's Total. Each parent's
    /// fields are read from last to first, so they appear in reverse of their stored order.
    /// </summary>
    private void RefreshFields()
    {
      Fields.SuspendNotifications();
      _fields.Clear();

      var parent = Settings.ParentProfile;
      while (parent != null)
      {
        for (int i = parent.ExtractionFields.Count - 1; i >= 0; i--)
          if (_fields.Any(p => p.Name.Equals(
              parent.ExtractionFields[i].Name,
              StringComparison.InvariantCultureIgnoreCase)) == false)
          {
            var extractionFieldVm = new ExtractionFieldViewModel(parent.ExtractionFields[i],
              Settings.ExtractionFields, this)
            { IsInherited = true };
            _fields.Add(extractionFieldVm);
          }

        parent = parent.ParentProfile;
      }

      // Own fields that CompareField finds equal to the inherited field of the same name add
      // nothing, so they are dropped from the profile.
      var overwritten = new List<IExtractionField>();
      foreach (var field in Settings.ExtractionFields)
      {
        var overwrittenField = _fields.FirstOrDefault(p => p.Name.Equals(
          field.Name, StringComparison.InvariantCultureIgnoreCase));
        if (overwrittenField != null && overwrittenField.ExtractionField.CompareField(field))
          overwritten.Add(field);
      }

      // Removal runs after the loop because changing Settings.ExtractionFields while enumerating
      // it would throw.
      overwritten.ForEach(p => Settings.ExtractionFields.Remove(p));

      // Own fields are appended after all inherited ones, which matches the offset
      // Fields_CollectionChanged subtracts. An own field with an inherited namesake replaces that
      // entry and is marked IsOverridden.
      foreach (var field in Settings.ExtractionFields)
      {
        var overwrittenField = _fields.FirstOrDefault(p => p.Name.Equals(
          field.Name, StringComparison.InvariantCultureIgnoreCase));
        if (overwrittenField != null)
        {
          _fields.Remove(overwrittenField);
          _fields.Add(new ExtractionFieldViewModel(field, Settings.ExtractionFields, this)
          {
            IsOverridden = true
          });
        }
        else
        {
          _fields.Add(new ExtractionFieldViewModel(field, Settings.ExtractionFields, this));
        }
      }

      _fields.ResumeNotifications();
    }

    protected override void ProcessTestFile()
    {
      try
      {
        // A new token source is made for each run and disposed in the finally block; its token
        // lets the extractor cancel, which surfaces as OperationCanceledException.
        cts = new CancellationTokenSource();
        ConsoleProgress<ProgressMessage> progress = new ConsoleProgress<ProgressMessage>(data => SendMessage(data));
        IsBusy = true;

        var ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);
        // Only the profile's own fields are searched. When one uses a FormatLocator, the first OCR
        // result is tagged with that locator's OcrSettingsId.
        if (ocrResults.Any() && Settings.ExtractionFields.FirstOrDefault(
          p => p.Locator?.LocatorType == LocatorTypes.FormatLocator)?.Locator is FormatLocator formatLocator)
          ocrResults.First().ProfileId = formatLocator.OcrSettingsId;

        //Clone settings to prevent changes
        var extractionSettings = Common.ObjectCopier.Clone(Settings);
        var scriptEventHelper = new ScriptEventHelper();

        InitializeProgressWindow(true, "Executing extraction ...");

        // Extract data
        Extractor extractor = new Extractor(progress, 0, cts.Token);
        extractor.InitializeScript(extractionSettings.Name, null,
          Common.Global.LoadedConfigId);

        var document = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
        // Results are created up front for own fields of type Document.
        foreach (var field in extractionSettings.ExtractionFields.Where(p => p.FieldType == FieldTypes.Document))
        {
          document.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = field });
        }
        // Every inherited field, whatever its type, is added to the clone and to the results, so
        // the test covers the full merged list while the edited profile gains none of them.
        foreach (var field in _fields.Where(p => p.IsInherited))
        {
          extractionSettings.ExtractionFields.Add(field.ExtractionField);
          document.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = field.ExtractionField });
        }

        document.Media[0].OcrResults = ocrResults;
        // The document gets one document type, "Unclassified", with Guid.Empty as its Id.
        document.DocumentTypes.Add(new DocumentType("Unclassified") { Id = Guid.Empty });

        var startTime = DateTime.Now;
        var documentProcess = new BaseDocumentProcess()
        {
          Attachments = new List<WorkflowDocument> { document },
          CurrentAssignedDocumentTypes = document.DocumentTypes,
          Info = new ImportInfo(ImportObjectTypes.File)
        };

        // The batch loaded and closed script events bracket both extraction passes and the storing
        // of OCR results.
        scriptEventHelper.ProcessBatchLoaded(documentProcess);
        extractor.ExtractFieldsDocument(documentProcess, document, extractionSettings, new FieldPopulator());
        extractor.ExtractZoneFieldsDocuments(documentProcess, extractionSettings, new FieldPopulator());
        OcrResultHandler.StoreOcrResults(document);
        scriptEventHelper.ProcessBatchClosed(documentProcess);

        //deactivate databases
        var endTime = DateTime.Now;
        progWindow.Dispatcher.Invoke(progWindow.Close);
        DatabasesCollection.LocalDatabases.ForEach(p => (p as LocalDatabase)?.UnloadDatabase());
        // The reported time covers the extraction passes and storing, not the loading of OCR
        // results.
        MessageHandler.SendMessage(
          $"Processing file extraction completed. Process time: {(endTime - startTime).TotalSeconds} seconds");

        MessageHandler.SendTestResults(document.ExtractionResults);
      }
      catch (System.OperationCanceledException)
      {
        progWindow.Dispatcher.Invoke(progWindow.Close);
        MessageHandler.SendMessage("Task cancelled");
      }
      catch (Exception ex)
      {
        progWindow.Dispatcher.Invoke(progWindow.Close);
        // Any other error closes the progress window and is shown as a popup with the exception's
        // message.
        MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
      }
      finally
      {
        cts.Dispose();
      }
    }

    /// <summary>
    /// The menu is rebuilt on each call. REMOVE, COPY and CLEAR are enabled only for a selected own
    /// field, and OVERRIDE only for a selected inherited field.
    /// </summary>
    public override void ComposeContextMenu()
    {
      ContextMenuItems.Clear();
      ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, iconPath: "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
      ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedField != null && !SelectedField.IsInherited, iconPath: "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
      ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, SelectedField != null && !SelectedField.IsInherited, iconPath: "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
      ContextMenuItems.Add(new ContextMenuItem(true));
      ContextMenuItems.Add(new ContextMenuItem("OVERRIDE", Resources.ContextMenu_Override, RunContextCommand, SelectedField != null && SelectedField.IsInherited, iconPath: "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
      ContextMenuItems.Add(new ContextMenuItem("CLEAR", Resources.ContextMenu_Clear, RunContextCommand, SelectedField != null && !SelectedField.IsInherited, iconPath: "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
    }

    protected override void RunContext(string param)
    {
      // The greedy pattern replaces everything from "FIELDS" up to the last "{" with a single "{".
      // For example, "FIELDS.Total{x}" becomes "{x}". The match is limited by the configured regex
      // timeout, and a match that runs past it throws. Commands are compared in upper case, while
      // AddValueToField gets the text in its original case.
      var parsedParam = Regex.Replace(param, "FIELDS.*{", "{", RegexOptions.None, TimeSpan.FromMilliseconds(Common.Global.RegexTimeout));
      switch (parsedParam.ToUpper())
      {
        case "ADD":
          AddField();
          break;
        case "REMOVE":
          RemoveField();
          break;
        case "COPY":
          CopyField();
          break;
        case "OVERRIDE":
          OverrideField();
          break;
        case "CLEAR":
          ClearField();
          break;
        default:
          AddValueToField(parsedParam);
          break;
      }
    }
  }
}
