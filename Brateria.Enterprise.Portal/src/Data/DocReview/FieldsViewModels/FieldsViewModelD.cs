/*
 * Drives the field panel of the document review page. It builds one view model per extracted
 * field, picking a checkbox, combobox or textbox from the field's design type. It moves the
 * selection to the next field that still needs attention, or on to the next document. It also
 * opens lookup dialogs from validation rules or databases and writes the chosen row back into the
 * extraction results. Each Execute* method records its rule or database and hands a dialog to the
 * parent, so it must run before the matching *Closed handler, which reads that state.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Portal.Data.DocReview.FieldsViewModels
{
    /// <summary>
    /// Field list view model for document review, holding its document, settings and parent batch
    /// view model in the base class.
    /// </summary>
    public class FieldsViewModelD : BaseFieldsViewModel
    {
        /// <summary>
        /// Backing field for SelectedField; the setter keeps IsSelection true on this field alone.
        /// </summary>
        private FieldBaseViewModel _selectedField;

        /// <summary>
        /// Leaves Document, Settings and the parent unset, so members that reach BaseParent need
        /// the other constructor or those values set first.
        /// </summary>
        public FieldsViewModelD() { }

        /// <summary>
        /// The parent's ScriptEventHelper is cast explicitly to ScriptEventHelperD, so any other
        /// helper type throws InvalidCastException here; the subscription makes the helper hold a
        /// reference to this view model.
        /// </summary>
        public FieldsViewModelD(WorkflowDocument doc, ValidationSettings settings, DocReviewBatchViewModel parent, FieldTypes fieldType)
        {
            Document = doc;
            Settings = settings;
            FieldType = fieldType;
            BaseParent = parent;

            ((ScriptEventHelperD)parent.ScriptEventHelper).RefreshFields += ScriptEventHelper_RefreshFields;
        }

        /// <summary>
        /// Typed view of BaseParent; null when the parent is not a DocReviewBatchViewModel.
        /// </summary>
        private DocReviewBatchViewModel Parent => BaseParent as DocReviewBatchViewModel;
        /// <summary>
        /// Rule of the open rule lookup: set by ExecuteLookupValidationRule, read and then cleared
        /// by ExecuteLookupValidationRuleClosed.
        /// </summary>
        private ValidationRuleLookup ActiveLookupDialogRule { get; set; }
        /// <summary>
        /// Database of the open database lookup, kept in the same way for
        /// ExecuteLookupDatabaseClosed.
        /// </summary>
        private ValidationFormLookupBaseDatabase ActiveLookupDialogDatabase { get; set; }
        /// <summary>
        /// Index into ExtractionResult.Alternatives, used both for the prefilled search values and
        /// for the values written back.
        /// </summary>
        private int ActiveLookupDialogAlternativeIndex { get; set; }

        private void ScriptEventHelper_RefreshFields()
        {
        }

        public override FieldBaseViewModel SelectedField
        {
            get => _selectedField;
            set
            {
                // Returning early on the same value avoids resetting the image viewer and
                // re-rendering for nothing.
                if (_selectedField == value) return;

                // The old field is unflagged before the switch, so that at most one field is
                // marked as selected.
                if (_selectedField != null) _selectedField.IsSelection = false;

                //update image viewer
                ((DocReviewBatchViewModel)BaseParent).ImageViewerViewModel.Field = value;

                _selectedField = value;
                if (_selectedField != null) _selectedField.IsSelection = true;

                if (_selectedField is FieldComboboxViewModel c)
                {
                    //if field is combo-box and not initiated by setting init, we refresh items
                    if (c.Settings == null) c.RefreshItems();
                }

                // Null-conditional, so a parent with no render callback simply skips the refresh.
                BaseParent.StateHasChanged?.Invoke(ViewRegions.Fields);
            }
        }

        /// <summary>
        /// Rebuilds Fields from the parent's document field collection, matching each field to its
        /// extraction result by name.
        /// </summary>
        internal override void GenerateFieldsCollection(IExtractionResults results)
        {
            #region Extraction fields

            var documentFields = (BaseParent as DocReviewBatchViewModel).GetDocumentFieldsCollection();
            // Clearing first means a repeated call replaces the list instead of appending
            // duplicates; a null collection leaves Fields empty.
            Fields.Clear();

            if (documentFields != null)
                foreach (var field in documentFields)
                {
                    var fieldVal = field.ValidationField as ValidationField;
                    // First uses an exact, case-sensitive name match and throws
                    // InvalidOperationException when no result matches. AddFields then matches
                    // again ignoring case and assigns the result a second time.
                    fieldVal.ExtractionResult = results.Results.First(p => p.ExtractionField.Name.Equals(field.Name));

                    AddFields(results, fieldVal);
                }

            #endregion
        }

        /// <summary>
        /// A field with no result of the same name (ignoring case) gets no view model at all.
        /// Checkbox and Combobox map to their own view models, and every other design type becomes
        /// a textbox.
        /// </summary>
        protected void AddFields(IExtractionResults results, ValidationField fieldVal)
        {
            var result = results.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldVal.Name, StringComparison.InvariantCultureIgnoreCase));
            if (fieldVal != null && result != null)
            {
                fieldVal.ExtractionResult = result;

                switch (fieldVal.DesignFieldType)
                {
                    case DesignFieldTypes.Checkbox:
                        Fields.Add(new FieldCheckboxViewModel(fieldVal, this));
                        break;

                    case DesignFieldTypes.Combobox:
                        Fields.Add(new FieldComboboxViewModel(fieldVal, this));
                        break;

                    default:
                        Fields.Add(new FieldTextboxViewModel(fieldVal, this));
                        break;
                }
            }
        }

        /// <summary>
        /// Always returns true; when no field remains, control passes to the parent's
        /// MoveToNextDocument.
        /// </summary>
        internal override async Task<bool> MoveToNextField()
        {
            var p = BaseParent;
            // A field is a candidate when it is invalid or modified and not forced. Example: valid
            // but modified and not forced is picked and revalidated; if it is then valid, nothing
            // is selected and the method returns without moving to the next document.
            var nextField = Fields.FirstOrDefault(p => (!p.IsValid || p.IsModified) && !p.IsForced);

            if (nextField != null)
            {
                // Only modified fields are revalidated; an unmodified invalid field keeps its
                // current state.
                if (nextField.IsModified)
                    await nextField.ValidateField(p.DocProcess, true);

                if (nextField.IsValid == false)
                {
                    // Marks the whole document with a generic error while any field stays invalid.
                    Document.DocReviewErrDesc = new ErrorNotification(Resources.Pages.DocReviewBatchStrings.Message_DocReviewOtherError);

                    // Moves when the target differs from the selection, or when the current
                    // selection has TabIndex above 0. Example: target already selected with
                    // TabIndex 0 stays put, and with TabIndex 2 it is moved to again; a null
                    // selection makes the comparison false.
                    if (nextField != SelectedField || SelectedField?.TabIndex > 0)
                    {
                        SelectedField = nextField;
                        // A table cell is scrolled to through its parent table rather than
                        // directly.
                        if (nextField is FieldTableFieldViewModel f)
                        {
                            await MoveToField(f.ParentRow.ParentTable);
                        }
                        else
                        {
                            await MoveToField(SelectedField);
                        }
                    }
                }
            }
            //no fields remained. Move to next doc
            else await p.MoveToNextDocument();

            return true;
        }

        /// <summary>
        /// Contains no await, so it finishes before it returns. StateHasChanged is called without a
        /// null check here, so the parent must provide it.
        /// </summary>
        private async Task<bool> MoveToField(FieldBaseViewModel field)
        {
            BaseParent.MoveToField?.Invoke(field);
            BaseParent.StateHasChanged(ViewRegions.Fields);

            return true;
        }

        /// <summary>
        /// Re-shows the current selection, using the same table-cell rule as MoveToNextField; does
        /// nothing when nothing is selected.
        /// </summary>
        internal async Task<bool> MoveToSelectedField()
        {
            if (SelectedField != null)
            {
                if (SelectedField is FieldTableFieldViewModel f)
                {
                    await MoveToField(f.ParentRow.ParentTable);
                }
                else
                {
                    await MoveToField(SelectedField);
                }

                BaseParent.StateHasChanged(ViewRegions.Fields);
            }
            return true;
        }

        /// <summary>
        /// Selects the first textbox in list order, skipping checkboxes and comboboxes; with no
        /// textbox nothing changes.
        /// </summary>
        internal async Task<bool> MoveToFirstField()
        {
            var nextField = Fields.FirstOrDefault(p => p is FieldTextboxViewModel);

            if (nextField != null)
            {
                SelectedField = nextField;
                await MoveToField(SelectedField);
                BaseParent.StateHasChanged(ViewRegions.Fields);
            }
            return true;
        }

        /// <summary>
        /// Uses the batch template for FieldTypes.Batch and the document template otherwise.
        /// </summary>
        internal void LoadCanvasSavedTemplate()
        {
            var template = FieldType == FieldTypes.Batch ? Settings.BatchTemplate : Settings.DocumentTemplate;

            TabItems.Clear();
            foreach (var tab in template.Tabs)
            {
                TabItems.Add(new DesignTabItem(tab, null));
            }

            // The fallback tab named "Main" guarantees at least one item, so First below cannot
            // throw.
            if (!TabItems.Any())
                TabItems.Add(new DesignTabItem(new ValidationFormTab() { Name = "Main" }));

            SelectedTabItem = TabItems.First();
        }

        internal override void ButtonClicked(string name)
        {
        }

        /// <summary>
        /// Dispatches on the configured lookup type; any type not listed here is ignored without a
        /// dialog.
        /// </summary>
        internal override void ExecuteLookup(ValidationFormLookupButton button)
        {
            var lookup = button.LookupTypeObject;
            switch (lookup)
            {
                case ValidationFormLookupValidationRule r:
                    ExecuteLookupValidationRule(r.ValidationRule);
                    break;
                case ValidationFormLookupLocalDatabase l:
                    ExecuteLookupDatabase(l, button.DialogTitle);
                    break;
                case ValidationFormLookupRelationalDatabase r:
                    ExecuteLookupDatabase(r, button.DialogTitle);
                    break;
            }
        }

        /// <summary>
        /// Builds and shows a lookup dialog for a validation rule. Any exception thrown while
        /// building it is caught and reported through SendError with a resource key, and no dialog
        /// is shown.
        /// </summary>
        internal override void ExecuteLookupValidationRule(ValidationRuleLookup rule, int alternativeIndex = 0)
        {
            try
            {
                var dialog = new SCLookupDialogExternalDb(null, rule.Id.ToString(), null)
                {
                    DialogTitle = !string.IsNullOrWhiteSpace(rule.DialogCaption) ? LookupTranslation(rule.DialogCaption) : BaseParent.GetTranslation("Message_Table_Lookup_Title"),
                    ColumnHeaders = new List<SCGridHeader>(),
                    InitialValues = new Dictionary<string, string>(),
                    InstantSearch = true,
                    RequireWildCard = rule.IsRequireWildcard
                };

                // Columns follow VisibleIndex order; a field with VisibleIndex 0 or below is still
                // bound but hidden.
                var fields = rule.Fields.OrderBy(p => p.VisibleIndex).ToList();
                foreach (var field in fields)
                {
                    dialog.ColumnHeaders.Add(new SCGridHeader(field.Name, LookupTranslation(field.DisplayName)) { IsVisible = field.VisibleIndex > 0 });
                }

                // Adds the record id column hidden when no field already binds it (ignoring case),
                // so the chosen row carries it back to the close handler.
                if (!string.IsNullOrEmpty(rule.Database.RecordIdColumn) && !dialog.ColumnHeaders.Any(p => p.BindingName.Equals(rule.Database.RecordIdColumn, StringComparison.InvariantCultureIgnoreCase)))
                    dialog.ColumnHeaders.Add(new SCGridHeader(rule.Database.RecordIdColumn, rule.Database.RecordIdColumn) { IsVisible = false });

                switch (rule.Database)
                {
                    case LocalDatabase l: 
                        dialog.DatabaseType = LookupDatabaseTypes.File; 
                        dialog.Delimiter = l.Delimiter;
				        // A relative file path is resolved against the directory of the project's
				        // path. Example: project path Projects\Inv\inv.proj with "data.csv" gives
				        // Projects\Inv\data.csv; a missing project makes First throw, which the
				        // catch reports.
				        if (Path.IsPathRooted(rule.Database.ConnectionString))
                        dialog.ConnectionString = rule.Database.ConnectionString;
                        else
                        {
                            dialog.ConnectionString = Path.Combine(Path.GetDirectoryName(ProjectsCollection.Projects.First(p => p.ProjectId == Settings.ProjectId).ProjectPath), rule.Database.ConnectionString);
                        }
                        break;
                    case RelationalDatabase r:
                        dialog.TableName = r.Table;
                        dialog.TablePrefix = r.Prefix;
                        // Maps the relational type onto the dialog's enum; any other type throws
                        // and is reported by the catch.
                        dialog.DatabaseType = r.DbType switch
                        {
                            Common.RelationalDbTypes.SqlServer => LookupDatabaseTypes.SqlServer,
                            Common.RelationalDbTypes.PostgreSql => LookupDatabaseTypes.PostgreSql,
                            Common.RelationalDbTypes.MySql => LookupDatabaseTypes.MySql,
                            _ => throw new Exception("Unhandled database type: " + r.DbType)
                        };
                        dialog.ConnectionString = rule.Database.ConnectionString;
                        break;
                    default:
                        throw new Exception("Unhandled database type: " + rule.Database.DatabaseType);
                }


                // Fields whose first rule slot is this rule and marked as search prefill the
                // matching column's search box and the initial values from the chosen alternative.
                // A column that no header binds makes First throw.
                var DocValsSearch = Settings.DocumentValFields.Where(p =>
                {
                    return p.ValidationRule != null ? p.ValidationRule.Id.Equals(rule.Id) && p.ValidationRuleField.IsSearch : false;
                });

                foreach (var fieldVal in DocValsSearch)
                {
                    dialog.ColumnHeaders.First(p => p.BindingName.Equals(fieldVal.ValidationRuleField.Name, StringComparison.InvariantCultureIgnoreCase)).SearchValue = fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value;
                    dialog.InitialValues.Add(fieldVal.ValidationRuleField.Name, fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value);
                }

                // Same prefill for fields linked through the second rule slot; if both slots name
                // one column, InitialValues.Add throws on the duplicate key and the catch reports
                // it.
                var DocValsSearch2 = Settings.DocumentValFields.Where(p =>
                {
                    return p.ValidationRule2 != null ? p.ValidationRule2.Id.Equals(rule.Id) && p.ValidationRuleField2.IsSearch : false;
                });

                foreach (var fieldVal in DocValsSearch2)
                {
                    dialog.ColumnHeaders.First(p => p.BindingName.Equals(fieldVal.ValidationRuleField2.Name, StringComparison.InvariantCultureIgnoreCase)).SearchValue = fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value;
                    dialog.InitialValues.Add(fieldVal.ValidationRuleField2.Name, fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value);
                }


                // The origin tells the parent which close handler to call; all state is set before
                // the render so the dialog opens complete.
                BaseParent.LookupDialog = dialog;
                BaseParent.IsLookupVisible = true;
                BaseParent.LookupDialogOrigin = LookupDialogOrigins.ValidationRule;
                ActiveLookupDialogRule = rule;
                ActiveLookupDialogAlternativeIndex = alternativeIndex;
                BaseParent.StateHasChanged?.Invoke(ViewRegions.LookupDialog);
            }
            catch (Exception)
            {
                BaseParent.SendError("Message_Error_DialogLookup");
            }
        }

        /// <summary>
        /// Writes the chosen row into every field linked to the active rule and marked for replace,
        /// then advances. A null or empty result writes nothing, but the active state is still
        /// reset.
        /// </summary>
        internal override void ExecuteLookupValidationRuleClosed(SCLookupResult result)
        {
            if (result != null && result.Results.Any())
            {
                foreach (var fieldVal in Settings.DocumentValFields.Where(p =>
                {
                    return p.ValidationRule != null ? p.ValidationRule.Id.Equals(ActiveLookupDialogRule.Id) && p.ValidationRuleField.IsReplace : false;
                }))
                {
                    // The record id and source database are stored only when the database defines
                    // a record id column.
                    if (!string.IsNullOrEmpty(ActiveLookupDialogRule.Database.RecordIdColumn))
                    {
                        fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].RecordIndex = result.Results[ActiveLookupDialogRule.Database.RecordIdColumn];
                        fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].RecordDatabaseId = ActiveLookupDialogRule.DatabaseId;
                    }

                    // Value is replaced and DisplayValue cleared; the result is marked confirmed
                    // but not modified, and the alternative is marked rule-valid with an empty
                    // error.
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].Value = result.Results[fieldVal.ValidationRuleField.Name];
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].DisplayValue = null;
                    fieldVal.ExtractionResult.IsValidationModified = false;
                    fieldVal.ExtractionResult.IsValidationConfirmed = true;
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].IsValidationRuleValid = true;
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].ErrDescription = "";
                }

                // Repeats the write-back for fields linked to the rule through the second slot.
                foreach (var fieldVal in Settings.DocumentValFields.Where(p =>
                {
                    return p.ValidationRule2 != null ? p.ValidationRule2.Id.Equals(ActiveLookupDialogRule.Id) && p.ValidationRuleField2.IsReplace : false;
                }))
                {
                    if (!string.IsNullOrEmpty(ActiveLookupDialogRule.Database.RecordIdColumn))
                    {
                        fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].RecordIndex = result.Results[ActiveLookupDialogRule.Database.RecordIdColumn];
                        fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].RecordDatabaseId = ActiveLookupDialogRule.DatabaseId;
                    }

                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].Value = result.Results[fieldVal.ValidationRuleField2.Name];
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].DisplayValue = null;
                    fieldVal.ExtractionResult.IsValidationModified = false;
                    fieldVal.ExtractionResult.IsValidationConfirmed = true;
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].IsValidationRuleValid = true;
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].ErrDescription = "";
                }

                // Runs the script hook before advancing. MoveToNextField is started without being
                // awaited, so only its steps before the first await run before this method goes
                // on.
                BaseParent.ScriptEventHelper.ProcessLookupDialogClosed(Document, ActiveLookupDialogRule.Name, Settings.Name, result);
                _ = MoveToNextField();
            }
            // Reset on every close, cancelled or not, so a later close cannot reuse this rule.
            ActiveLookupDialogRule = null;
            ActiveLookupDialogAlternativeIndex = 0;
        }

        /// <summary>
        /// Builds a lookup dialog over a configured database; failures are caught and reported in
        /// the same way as for rule lookups.
        /// </summary>
        internal override void ExecuteLookupDatabase(ValidationFormLookupBaseDatabase db, string dialogTitle)
        {
            try
            {
                var dialog = new SCLookupDialogExternalDb(null, db.DatabaseId.ToString(), null) { DialogTitle = LookupTranslation(dialogTitle), ColumnHeaders = new List<SCGridHeader>(), InitialValues = new Dictionary<string, string>(), InstantSearch = true };

                foreach (var q in db.FieldVisibilities)
                {
                    dialog.ColumnHeaders.Add(new SCGridHeader(q.Name, LookupTranslation(q.DisplayName)) { IsVisible = true });
                }

                // Mapped lookup columns are added hidden so that results carry their values for
                // write-back. This check is case-sensitive, while the later header searches ignore
                // case.
                foreach (var fieldMapping in db.FieldMappings)
                {
                    if (!dialog.ColumnHeaders.Any(p => p.BindingName.Equals(fieldMapping.LookupName)))
                    {
                        dialog.ColumnHeaders.Add(new SCGridHeader(fieldMapping.LookupName) { IsVisible = false });
                    }
                }


                switch (db.Database)
                {
                    case LocalDatabase l:
                        dialog.DatabaseType = LookupDatabaseTypes.File;
                        dialog.Delimiter = l.Delimiter;
                        if (Path.IsPathRooted(db.Database.ConnectionString))
                            dialog.ConnectionString = db.Database.ConnectionString;
                        else
                        {
                            dialog.ConnectionString = Path.Combine(Path.GetDirectoryName(ProjectsCollection.Projects.First(p => p.ProjectId == Settings.ProjectId).ProjectPath), db.Database.ConnectionString);
                        }
                        break;
                    case RelationalDatabase r:
                        dialog.TableName = r.Table;
                        dialog.TablePrefix = r.Prefix;
                        dialog.ConnectionString = db.Database.ConnectionString;
                        dialog.DatabaseType = r.DbType switch
                        {
                            Common.RelationalDbTypes.SqlServer => LookupDatabaseTypes.SqlServer,
                            Common.RelationalDbTypes.PostgreSql => LookupDatabaseTypes.PostgreSql,
                            Common.RelationalDbTypes.MySql => LookupDatabaseTypes.MySql,
                            _ => throw new Exception("Unhandled database type: " + r.DbType)
                        };
                        break;
                    default:
                        throw new Exception("Unhandled database type: " + db.Database.DatabaseType);
                }

                // FieldTypes.Document reads document fields; any other field type reads batch
                // fields.
                var sourceFields = FieldType == FieldTypes.Document ? Settings.DocumentValFields : Settings.BatchValFields;

                // Only instant-search mappings prefill, using the field's ExtractionResult.Value
                // rather than an alternative index. A mapped name with no field makes First throw,
                // and a missing result throws with the field's name; both go to the catch.
                foreach (var fieldMapping in db.FieldMappings.Where(p => p.IsInstantSearch))
                {
                    var source = sourceFields.First(p => p.Name.Equals(fieldMapping.FieldName, StringComparison.InvariantCultureIgnoreCase));
                    if (source.ExtractionResult == null)
                        throw new Exception($"Mapped field '{source.Name}' does not exist for this document");

                    dialog.InitialValues.Add(fieldMapping.LookupName, source.ExtractionResult.Value);
                    dialog.ColumnHeaders.First(p => p.BindingName.Equals(fieldMapping.LookupName, StringComparison.InvariantCultureIgnoreCase)).SearchValue = source.ExtractionResult.Value;
                }

                // Remembered for ExecuteLookupDatabaseClosed.
                ActiveLookupDialogDatabase = db;
                BaseParent.LookupDialog = dialog;
                BaseParent.IsLookupVisible = true;
                BaseParent.LookupDialogOrigin = LookupDialogOrigins.Database;
                // The page's lookup dialog is told, as for a rule's lookup: it slides in and runs the instant search.
                BaseParent.StateHasChanged?.Invoke(ViewRegions.LookupDialog);
            }
            catch (Exception)
            {
                BaseParent.SendError("Message_Error_DialogLookup");
            }
        }

        /// <summary>
        /// Copies every mapping's column into its field, not only the instant-search ones. Unlike
        /// the rule path, fields are marked modified as well as confirmed.
        /// </summary>
        internal override void ExecuteLookupDatabaseClosed(SCLookupResult result)
        {
            if (result != null && result.Results.Any())
            {
                var sourceFields = FieldType == FieldTypes.Document ? Settings.DocumentValFields : Settings.BatchValFields;
                foreach (var fieldMapping in ActiveLookupDialogDatabase.FieldMappings)
                {
                    var fieldVal = sourceFields.First(p => p.Name.Equals(fieldMapping.FieldName, StringComparison.InvariantCultureIgnoreCase));
                    fieldVal.ExtractionResult.Value = result.Results[fieldMapping.LookupName];
                    // Clears DisplayValue on the first alternative only; an empty Alternatives
                    // list throws here.
                    fieldVal.ExtractionResult.Alternatives.First().DisplayValue = null;

                    fieldVal.ExtractionResult.IsValidationModified = true;
                    fieldVal.ExtractionResult.IsValidationConfirmed = true;
                }

                // After the script hook, the field selected at that point is validated with the
                // same arguments MoveToNextField uses.
                BaseParent.ScriptEventHelper.ProcessLookupDialogClosed(Document, ActiveLookupDialogDatabase.Database.Name, Settings.Name, result);
                MoveToNextField();
                SelectedField?.ValidateField(BaseParent.DocProcess, true);
            }
            // Cleared on every close, whether or not a row was chosen.
            ActiveLookupDialogDatabase = null;
        }

        /// <summary>
        /// The open dialog's Name stands in for the rule or database name; no field values are
        /// written here beyond what the script hook does.
        /// </summary>
        internal override void ExecuteLookupScriptClosed(SCLookupResult result)
        {
            BaseParent.ScriptEventHelper.ProcessLookupDialogClosed(Document, BaseParent.LookupDialog.Name, Settings.Name, result);
            MoveToNextField();
            SelectedField?.ValidateField(BaseParent.DocProcess, true);
        }

        /// <summary>
        /// A value starting with "{" is looked up without its braces in the "English" translations.
        /// Example: "{Title}" looks up key "Title". A missing key or language is caught and the
        /// input is returned unchanged, as is any value when translations are absent.
        /// </summary>
        private string LookupTranslation(string res)
        {
            if (!res.StartsWith("{") || DocProcess?.Translations == null)
                return res;
            try
            {
                return DocProcess?.Translations["English"].Values[res.Replace("{", "").Replace("}", "")];
            }
            catch (Exception)
            {
                return res; ;
            }
        }

        /// <summary>
        /// The isDisposed guard makes a second call a no-op. Managed cleanup disposes each field,
        /// clears the list and drops the document, settings and parent references.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (isDisposed)
                return;
            if (disposing)
            {
                Document = null;
                Settings = null;
                Fields?.ForEach(p => { p.Dispose(); });
                Fields?.Clear();
                fields = null;
                BaseParent = null;
            }

            isDisposed = true;
        }
    }
}
