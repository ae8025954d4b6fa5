/*
 * Presents a document review settings profile for editing and keeps its field list in step with
 * the enclosing workflow. Reading Fields rebuilds the list each time. It walks up to the owning
 * workflow and collects the document types of the classification activities that pass the
 * workflow's endpoint check. It then matches them against the stored fields, marks fields it
 * cannot match as not applicable, and writes new fields and type groups back into the settings.
 * Script edits from the editor dialog are held in memory and written only when OnSaveAction or
 * OnSaveAsAction runs.
 */
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Scripting.UI.ViewModels;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels
{
    /// <summary>
    /// Wraps the selected profile as DocReviewSettings; every plain property below reads and writes
    /// straight through to it and raises its own change notification.
    /// </summary>
    public class DocReviewSettingsViewModel : SettingsProfileViewModel, IScriptViewModel
    {
        /// <summary>
        /// Created once and then cleared and refilled on each read of Fields, so bindings keep the
        /// same collection instance.
        /// </summary>
        private RadObservableCollection<DocReviewFieldViewModel> _fields;
        private DocReviewFieldViewModel _selectedField;
        private DelegateCommand _editScriptCommand;

        #region ---   Ctor   ---------------------------------

        public DocReviewSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
        }


        #endregion

        #region ---   Props   ---------------------------------

        public DocReviewSettings Settings
        {
            get
            {
                // Casts rather than converts, so a profile of any other type makes this getter
                // throw InvalidCastException.
                return (DocReviewSettings)this.SelectedProfile;
            }
            set
            {
                this.SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        public RadObservableCollection<DocReviewFieldViewModel> Fields
        {
            get
            {
                // Reading this property is not free of side effects: each read rebuilds the view
                // models and also edits Settings.DocReviewFields and Settings.TypeGroups.
                if (_fields == null)
                {
                    _fields = new RadObservableCollection<DocReviewFieldViewModel>();
                }

                // Notifications are suspended so the clear and all the adds reach the bound view
                // as one update instead of one per item.
                _fields.SuspendNotifications();
                _fields.Clear();
                GenerateFieldsCollection(Settings.DocReviewFields, _fields);
                _fields.ResumeNotifications();

                return _fields;
            }
        }

        public DocReviewFieldViewModel SelectedField
        {
            get { return _selectedField; }
            set
            {
                if (_selectedField != value)
                {
                    _selectedField = value;
                    OnPropertyChanged("SelectedField");
                }
            }
        }

        /// <summary>
        /// Fills the observable collection from the stored fields and, as a side effect, removes
        /// default entries from the stored list and appends newly created fields to it.
        /// </summary>
        private void GenerateFieldsCollection(List<DocReviewField> fieldsColl, RadObservableCollection<DocReviewFieldViewModel> observableFieldsColl)
        {
            // Default entries are dropped from the stored settings themselves, not just hidden,
            // before any matching starts.
            fieldsColl.RemoveAll(p => p.IsDefaultSettings);

            // With no parent there is no workflow to check against, so every remaining stored
            // field is shown as applicable.
            if (Parent != null)
            {
                TreeViewItemViewModel workflowVM = Parent;

                // Walks up the tree to the nearest WorkflowViewModel; if none is found, nothing is
                // added and the collection stays empty.
                while (workflowVM != null && !(workflowVM is WorkflowViewModel))
                {
                    workflowVM = workflowVM.Parent;
                }
                if (workflowVM != null)
                {
                    var workflow = ((WorkflowViewModel)workflowVM).Workflow;
                    // Only classification activities with non-default settings can supply document
                    // types.
                    var classifications = workflow.Activities.Where(p => p.ActivityType == ActivityTypes.Classification && !p.ActivitySettings.IsDefault).ToList();
                    var connectedClassifications = new List<ClassificationSettings>();
                    foreach (var activity in classifications)
                    {
                        // Parent must be a BaseProfileSelectViewModel, or the as-cast yields null
                        // and reading ActivityContainer throws. The Contains check uses
                        // SettingsProfile equality, so settings shared by several activities are
                        // collected once.
                        if (workflow.HasEndPointActivity(activity, (this.Parent as BaseProfileSelectViewModel).ActivityContainer) && !connectedClassifications.Contains<SettingsProfile>(activity.ActivitySettings))
                        {
                            connectedClassifications.Add(activity.ActivitySettings as ClassificationSettings);
                        }
                    }

                    // Type groups are brought up to date before the fields, so each connected
                    // classification has a group for its fields to reference.
                    SynchronizeTypeGroups(connectedClassifications);

                    // Pairs are unique by classification id and type id, so the same document type
                    // under two classifications yields two pairs and later two fields.
                    var documentTypes = new List<(ClassificationSettings, DocumentType)>();
                    foreach (var classification in connectedClassifications)
                    {
                        var types = classification.DocumentTypesAll;
                        foreach (var docType in types)
                        {
                            if (!documentTypes.Any(p => p.Item1.Id == classification.Id && p.Item2.Id == docType.Id))
                            {
                                documentTypes.Add((classification, docType));
                            }
                        }
                    }

                    foreach (var docReviewField in fieldsColl)
                    {
                        // Each stored field claims the first matching pair, and the pair is
                        // removed, so it matches at most one field. Example: stored fields A and B
                        // both for type T in classification C; A claims (C, T), B finds nothing
                        // and is shown as not applicable.
                        var index = documentTypes.FindIndex(p => IsSameDocReviewField(docReviewField, p.Item1, p.Item2));
                        if (index > -1)
                        {
                            // Rewrites ids and name from the live document type, so a field that
                            // matched only by name gains the type and classification ids.
                            NormalizeDocReviewField(docReviewField, documentTypes[index].Item1, documentTypes[index].Item2);
                            observableFieldsColl.Add(new DocReviewFieldViewModel(docReviewField, Settings, this) { IsApplicable = true });
                            documentTypes.RemoveAt(index);
                        }
                        else
                        {
                            // An unmatched field is kept in the settings and listed, only flagged
                            // as not applicable.
                            observableFieldsColl.Add(new DocReviewFieldViewModel(docReviewField, Settings, this) { IsApplicable = false });
                        }
                    }

                    // Pairs left unclaimed have no stored field yet, so a new one is created for
                    // each.
                    foreach (var missingPair in documentTypes)
                    {
                        var docReviewField = CreateDocReviewField(missingPair.Item1, missingPair.Item2);
                        observableFieldsColl
                            .Add(new DocReviewFieldViewModel(docReviewField, Settings, this) { IsApplicable = true });
                    }

                    // Appends the fields created above to the stored list; stored fields that were
                    // matched or flagged are found here and are not added again.
                    foreach (var field in observableFieldsColl)
                    {
                        var docReviewField = fieldsColl.FirstOrDefault(p => IsSameDocReviewField(p, field.Field));
                        if (docReviewField == null)
                        {
                            fieldsColl.Add(field.Field);
                        }
                    }
                }
            }
            else //otherwise everything must be additional
            {
                foreach (var docReviewField in fieldsColl.Where(p => !p.IsDefaultSettings))
                {
                    observableFieldsColl.Add(new DocReviewFieldViewModel(docReviewField, Settings, this) { IsApplicable = true });
                }
            }
        }

        /// <summary>
        /// Ensures each connected classification has a type group. It matches on either Id or
        /// ClassificationSettingsId, so a group keyed by either one is reused. Groups for
        /// classifications that are no longer connected are left in place.
        /// </summary>
        private void SynchronizeTypeGroups(List<ClassificationSettings> classifications)
        {
            foreach (var classification in classifications)
            {
                var typeGroup = Settings
                    .TypeGroups
                    .FirstOrDefault(p => p.Id == classification.Id || p.ClassificationSettingsId == classification.Id);
                if (typeGroup == null)
                {
                    Settings.TypeGroups.Add(
                        new DocReviewTypeGroup
                        {
                            Id = classification.Id,
                            ClassificationSettingsId = classification.Id,
                            Name = classification.Name,
                            DisplayName = classification.Name,
                            IsRequired = true
                        }
                    );
                }
                else
                {
                    typeGroup.Id = classification.Id;
                    typeGroup.ClassificationSettingsId = classification.Id;
                    typeGroup.Name = classification.Name;

                    // A display name already set is kept; only an empty or whitespace one is
                    // filled from the classification name.
                    if (string.IsNullOrWhiteSpace(typeGroup.DisplayName))
                    {
                        typeGroup.DisplayName = classification.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a field whose Id and DocumentTypeId are the type id and whose GroupId and
        /// ClassificationSettingsId are the classification id; IsAssignable is true only when the
        /// type has no child document types.
        /// </summary>
        private static DocReviewField CreateDocReviewField(ClassificationSettings classification, DocumentType documentType)
        { 
            return new DocReviewField
            {
                Name = documentType.FullDescription,
                Id = documentType.Id,
                DocumentTypeId = documentType.Id,
                GroupId = classification.Id,
                ClassificationSettingsId = classification.Id,
                IsAssignable = !documentType.DocumentTypes.Any(),
            };
        }

        private static void NormalizeDocReviewField(
            DocReviewField field,
            ClassificationSettings classification,
            DocumentType documentType)
        {
            field.Id = documentType.Id;
            field.DocumentTypeId = documentType.Id;
            field.GroupId = classification.Id;
            field.ClassificationSettingsId = classification.Id;
            field.Name = documentType.FullDescription;
        }

        /// <summary>
        /// A field with a document type id must match that id and the classification through either
        /// GroupId or ClassificationSettingsId. A field without one falls back to a
        /// case-insensitive name match, so a field named "invoice" matches a type whose
        /// FullDescription is "Invoice".
        /// </summary>
        private static bool IsSameDocReviewField(
            DocReviewField field,
            ClassificationSettings classification,
            DocumentType documentType)
        {
            if (field.DocumentTypeId != Guid.Empty)
            {
                return field.DocumentTypeId == documentType.Id &&
                       (field.GroupId == classification.Id || field.ClassificationSettingsId == classification.Id);
            }

            return field.Name.Equals(documentType.FullDescription, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ids are compared only when both fields carry a document type id; if either lacks one,
        /// the names decide, ignoring case.
        /// </summary>
        private static bool IsSameDocReviewField(DocReviewField left, DocReviewField right)
        {
            if (left.DocumentTypeId != Guid.Empty && right.DocumentTypeId != Guid.Empty)
            {
                return left.DocumentTypeId == right.DocumentTypeId &&
                       (left.GroupId == right.GroupId || left.ClassificationSettingsId == right.ClassificationSettingsId);
            }

            return left.Name.Equals(right.Name, StringComparison.OrdinalIgnoreCase);
        }

        public bool AllowUnclassifiedDocuments
        {
            get { return this.Settings.AllowUnclassifiedDocuments; }
            set { this.Settings.AllowUnclassifiedDocuments = value; OnPropertyChanged("AllowUnclassifiedDocuments"); }
        }

        public bool AlwaysShowBatches
        {
            get { return this.Settings.AlwaysShowBatches; }
            set { this.Settings.AlwaysShowBatches = value; OnPropertyChanged("AlwaysShowBatches"); }
        }

        public bool UseModelReviewPolicy
        {
            get { return this.Settings.UseModelReviewPolicy; }
            set { this.Settings.UseModelReviewPolicy = value; OnPropertyChanged("UseModelReviewPolicy"); }
        }

        public bool CollectReviewedTrainingData
        {
            get { return this.Settings.CollectReviewedTrainingData; }
            set { this.Settings.CollectReviewedTrainingData = value; OnPropertyChanged("CollectReviewedTrainingData"); }
        }

        /// <summary>
        /// No range check is made here; any int is passed straight to the settings.
        /// </summary>
        public int AuditSamplePercent
        {
            get { return this.Settings.AuditSamplePercent; }
            set { this.Settings.AuditSamplePercent = value; OnPropertyChanged("AuditSamplePercent"); }
        }

        public bool IsTrainingOnlyMode
        {
            get { return this.Settings.IsTrainingOnlyMode; }
            set { this.Settings.IsTrainingOnlyMode = value; OnPropertyChanged("IsTrainingOnlyMode"); }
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

        public string DocumentCaption1
        {
            get { return this.Settings.DocumentCaption1; }
            set { this.Settings.DocumentCaption1 = value; OnPropertyChanged("DocumentCaption1"); }
        }

        public string DocumentCaption2
        {
            get { return this.Settings.DocumentCaption2; }
            set { this.Settings.DocumentCaption2 = value; OnPropertyChanged("DocumentCaption2"); }
        }

        public string DocumentCaption3
        {
            get { return this.Settings.DocumentCaption3; }
            set { this.Settings.DocumentCaption3 = value; OnPropertyChanged("DocumentCaption3"); }
        }

        public CloseBatchDialogLogic CloseBatchDialogLogic
        {
            get { return this.Settings.CloseBatchDialogLogic; }
            set { this.Settings.CloseBatchDialogLogic = value; OnPropertyChanged("CloseBatchDialogLogic"); }
        }

        public IEnumerable<KeyValuePair<string, string>> CloseBatchDialogLogicList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<CloseBatchDialogLogic>();
            }
        }

        /// <summary>
        /// DocReviewModuleVisibility is derived from this value, so its change is announced too and
        /// dependent controls refresh.
        /// </summary>
        public InvalidDocReviewActions InvalidDocReviewAction
        {
            get { return this.Settings.InvalidDocReviewAction; }
            set
            {
                this.Settings.InvalidDocReviewAction = value;
                OnPropertyChanged("InvalidDocReviewAction");
                OnPropertyChanged("DocReviewModuleVisibility");
            }
        }

        public IEnumerable<KeyValuePair<string, string>> InvalidDocReviewActionsList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<InvalidDocReviewActions>();
            }
        }

        public Visibility DocReviewModuleVisibility //used to show or hide doc review module
        {
            get
            {
                // Visible only for SendToDocReviewModule; every other action collapses the module.
                return InvalidDocReviewAction == InvalidDocReviewActions.SendToDocReviewModule ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public DelegateCommand EditScriptCommand
        {
            get
            {
                // Built lazily once; the can-execute check reads the advanced mode flag each time
                // the command is queried, so the command is disabled outside advanced mode.
                if (this._editScriptCommand == null)
                    this._editScriptCommand = new DelegateCommand(p => EditScript(), p => MainViewModels.MainViewModels.MainSettings.IsAdvancedMode);
                return this._editScriptCommand;
            }
        }

        /// <summary>
        /// Holds the editor from the last dialog closed with a true result; it stays null until
        /// then, and the save actions write nothing from it while it is null.
        /// </summary>
        private ScriptEditorViewModel ScriptEditorVm { get; set; }

        #endregion

        #region ---   Methods   ---------------------------------

        private void EditScript()
        {
            // PersistDocumentOnSave is off, so saving inside the dialog does not write the
            // document; writing is left to OnSaveAction or OnSaveAsAction.
            var scriptVm = new ScriptEditorDialogViewModel(ProfileName, "DocReview", "SampleDocReview")
            {
                PersistDocumentOnSave = false,
                SaveAsVisibility = Visibility.Collapsed,
                TestScriptVisibility = Visibility.Collapsed,
            };
            // Ownership goes to the application's first open window, so at least one window must
            // exist when this runs.
            var scriptDialog = new ScriptDialog
            {
                DataContext = scriptVm,
                Owner = Application.Current.Windows[0],
                WindowState = WindowState.Maximized
            };
            scriptDialog.ShowDialog();
            // A cancelled dialog keeps an edit accepted earlier, so a later save still writes it.
            if (scriptDialog.DialogResult.GetValueOrDefault())
            {
                ScriptEditorVm = scriptVm.ScriptEditorVm;
            }
        }

        /// <summary>
        /// Writes the script only if an edit was accepted in the dialog; otherwise it does nothing.
        /// </summary>
        public void OnSaveAction()
        {
            if (ScriptEditorVm != null)
            {
                ScriptHandler.DocumentSave(ScriptEditorVm.Document);
            }
        }

        /// <summary>
        /// With an accepted edit, the edited document is saved under the current settings name.
        /// Without one, "Disabled" is renamed to the new name, and any other old name, including
        /// the default empty string, is loaded and saved again under the new name.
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
                    ScriptHandler.UpdateDocumentName("Disabled", Settings.Name, null);
                }
                else
                {
                    ScriptHandler.DocumentLoadAndSaveAs(oldName, "DocReview", "SampleDocReview", Settings.Name, false);
                }
            }
        }

        /// <summary>
        /// Removes the stored field by name, then announces Fields so the binding re-reads the
        /// getter and rebuilds. If the removed field's type is still supplied by a connected
        /// classification, the rebuild creates a fresh field for it.
        /// </summary>
        protected void ClearField()
        {
            if (SelectedField != null)
            {
                Settings.RemoveDocumentField(SelectedField.Name);
                OnPropertyChanged("Fields");
            }
        }

        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            // The REMOVE entry is enabled only while a field is selected; RunContext maps that id
            // to ClearField.
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Designer.Properties.Resources.ContextMenu_RemoveFIeld, RunContextCommand, SelectedField != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }

        public void ComposeContextMenuTags()
        {
            base.ComposeContextMenuFields(false, false, false, false);
        }

        protected override void RunContext(string param)
        {
            // Upper-casing makes the REMOVE match case-insensitive; other values go to the base
            // class with their original casing.
            string p = param.ToUpper();

            switch (p)
            {
                case "REMOVE":
                    ClearField();
                    break;
                
                default:
                    base.RunContext(param);
                    break;
            }

        }
        #endregion
    }
}
