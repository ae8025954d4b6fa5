/*
 * Builds and drives the validation form for one batch or one document. GenerateFieldsCollection
 * walks a cloned form template's tabs, combiners, expanders and tables, creates field view models
 * through AddFields from the matching validation field definitions, then attaches extraction
 * results and fills the tables. Selection always goes through SelectedField, which flags the
 * chosen field, hands it to the parent's image viewer and asks the parent to redraw and zoom.
 * MoveToNextField picks the first field that still needs attention; when none is left, it clears
 * the modified flags and asks the parent to move to the next document. Lookup dialogs for
 * validation rules and databases are built here and published on the parent, and their closing
 * handlers write the chosen record back, using the rule or database remembered in private
 * properties between opening and closing.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;
using Alternative = Brateria.Enterprise.Common.Structures.Alternative;

#endregion

namespace Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;

/// <summary>
/// View model for the fields of one batch form or one document form. The parent must be a
/// ValidationBatchViewModel whose ScriptEventHelper is a ScriptEventHelperV, because the
/// constructor, the SelectedField setter and ButtonClicked cast to those types and use the result
/// without a null check.
/// </summary>
public class FieldsViewModel : BaseFieldsViewModel
{
    #region Private Fields

    /// <summary>
    /// Backing store for SelectedField. It is written only in the property setter, so the
    /// IsSelection flags on the field view models stay in step with it.
    /// </summary>
    private FieldBaseViewModel _selectedField;

    #endregion

    #region Constructors

    // Do not delete
    public FieldsViewModel()
    {
    }

    /// <summary>
    /// FieldType decides which template and which validation field list every later method reads,
    /// so it must be set before GenerateFieldsCollection or any lookup runs.
    /// </summary>
    public FieldsViewModel(WorkflowDocument doc, ValidationSettings settings, ValidationBatchViewModel parent, FieldTypes fieldType)
    {
        Document = doc;
        Settings = settings;
        FieldType = fieldType;
        BaseParent = parent;

        ((parent.ScriptEventHelper as ScriptEventHelperV)).RefreshFields += ScriptEventHelper_RefreshFields;
    }

    #endregion

    #region Private Properties

    /// <summary>
    /// Rule whose lookup dialog is open. ExecuteLookupValidationRule sets it, and
    /// ExecuteLookupValidationRuleClosed reads it and then resets it to null.
    /// </summary>
    private ValidationRuleLookup ActiveLookupDialogRule { get; set; }

    /// <summary>
    /// Database lookup that is open. ExecuteLookupDatabase sets it, and ExecuteLookupDatabaseClosed
    /// reads its mappings and then resets it to null.
    /// </summary>
    private ValidationFormLookupBaseDatabase ActiveLookupDialogDatabase { get; set; }

    /// <summary>
    /// Index into each field's Alternatives. The rule lookup reads its search values from this
    /// alternative and writes the chosen record back into the same one.
    /// </summary>
    private int ActiveLookupDialogAlternativeIndex { get; set; } = 0;

    #endregion

    #region Private Methods

    /// <summary>
    /// Handler the constructor attaches to the script helper's RefreshFields event.
    /// </summary>
    private void ScriptEventHelper_RefreshFields()
    {
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Order matters in the setter: the old field is unflagged, the viewer gets the new field, then
    /// the new field is flagged, so that at most one field carries IsSelection.
    /// </summary>
    public override FieldBaseViewModel SelectedField
    {
        get => _selectedField;
        set
        {
            // When the same reference is assigned again, the setter returns early, so no redraw
            // and no combobox refresh happens.
            if (_selectedField == value) return;

            // On the first selection _selectedField is null and the conditional access skips the
            // unflagging.
            _selectedField?.IsSelection = false;
            ((BaseParent as ValidationBatchViewModel)).ImageViewerViewModel.Field = value;

            _selectedField = value;

            // Assigning null clears the selection, and the image viewer then also gets a null
            // field.
            if (value is not null) value.IsSelection = true;

            // A combobox that has no Settings rebuilds its item list every time it becomes the
            // selected field.
            if (_selectedField is FieldComboboxViewModel cbo && cbo.Settings is null) cbo.RefreshItems();

            // The fields region is redrawn first to show the new flags, and then the viewer is
            // asked to zoom to the field.
            BaseParent.StateHasChanged?.Invoke(ViewRegions.Fields);
            BaseParent.StateHasChanged?.Invoke(ViewRegions.ZoomToSelectedField);
        }
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Rebuilds Fields completely on every call. Fields are created in template order, tab by tab,
    /// which is the order MoveToNextField later scans.
    /// </summary>
    internal override void GenerateFieldsCollection(IExtractionResults results)
    {
        #region Reset

        // Both the builder and the field list are cleared, so a second call does not leave fields
        // from the previous document behind.
        StringBuilder.Clear();
        Fields.Clear();

        // valFields is the list used to look up the definition of each form item, and it also
        // receives the extraction results further down.
        var valFields = FieldType == FieldTypes.Batch ? Settings.BatchValFields : Settings.DocumentValFields;

        // A copy of the project's form, batch or document, so that the tab added below stays on this page.
        var template = (FieldType == FieldTypes.Batch ? Settings.BatchTemplate : Settings.DocumentTemplate).Clone();
        // The extra tab is appended last, so Tabs.Count - 1 further down points at this empty tab.
        template.Tabs.Add(new ValidationFormTab());

        #endregion

        #region Create fields

        // With null results no field view models are created. Tabs are still published, and the
        // result loop below skips itself through the conditional access.
        if (results is not null)
        {
            // tabIDX counts template tabs from 0 and is passed to AddFields so each field knows
            // its tab. It also advances for empty tabs, including the appended one.
            int tabIDX = 0;
            foreach (ValidationFormTab tab in template.Tabs)
            {
                foreach (ValidationFormBaseItem tabItem in tab.Items)
                {
                    // First throws InvalidOperationException when a form field has no validation
                    // field of the same name (the match ignores case). Tables at the top level of
                    // a tab are skipped; only tables inside an expander are expanded into their
                    // columns.
                    if (tabItem is ValidationFormField fld) AddFields(results, valFields.First(p => p.Name.Equals(fld.Name, StringComparison.InvariantCultureIgnoreCase)), template, tabIDX);

                    else if (tabItem is ValidationFormTable) continue;

                    else if (tabItem is ValidationFormCombiner combiner)
                    {
                        // Inside a combiner only fields are handled; a table in a combiner is
                        // skipped.
                        foreach (ValidationFormBaseItem item in combiner.Items)
                        {
                            if (item is ValidationFormTable) continue;

                            if (item is ValidationFormField combinerField) AddFields(results, valFields.First(p => p.Name.Equals(combinerField.Name, StringComparison.InvariantCultureIgnoreCase)), template, tabIDX);
                        }
                    }

                    else if (tabItem is ValidationFormExpander expander)
                    {
                        foreach (ValidationFormBaseItem item in expander.Items)
                        {
                            if (item is ValidationFormTable table)
                            {
                                // Each table column textbox becomes a field through AddFields,
                                // using the same lookup by name as plain fields.
                                foreach (ValidationFormTableTextbox tbl in table.Fields)
                                {
                                    AddFields(results, valFields.First(p => p.Name.Equals(tbl.Name, StringComparison.InvariantCultureIgnoreCase)), template, tabIDX);
                                }
                            }

                            else if (item is ValidationFormField expanderField)
                            {
                                AddFields(results, valFields.First(p => p.Name.Equals(expanderField.Name, StringComparison.InvariantCultureIgnoreCase)), template, tabIDX);
                            }

                            else if (item is ValidationFormCombiner expanderCombiner)
                            {
                                // A combiner nested in an expander contributes only its fields;
                                // nothing deeper than this level is visited.
                                foreach (ValidationFormBaseItem combinerItem in expanderCombiner.Items)
                                {
                                    if (combinerItem is ValidationFormField combinerField) AddFields(results, valFields.First(p => p.Name.Equals(combinerField.Name, StringComparison.InvariantCultureIgnoreCase)), template, tabIDX);
                                }
                            }
                        }
                    }
                }

                // The index advances after all items of a tab, so every field of tab n gets index
                // n.
                tabIDX++;
            }
        }

        #endregion

        #region Add extra fields

        // Each validation field gets the extraction result with the same name, compared without
        // regard to case. A field with no matching result keeps the result it already had.
        foreach (ValidationField fieldVal in valFields)
        {
            IExtractionResult result = results?.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldVal.Name, StringComparison.InvariantCultureIgnoreCase));

            if (fieldVal is not null && result is not null) fieldVal.ExtractionResult = result;
        }

        #endregion

        // Fill the tables with data
        Fields.Where(p => p is FieldTableViewModel).Select(p => p as FieldTableViewModel).ToList().ForEach(p => p.GenerateTable());

        Tabs = template.Tabs.ToList(); // Copy to a list, or Telerik will not reload
        // A template of three tabs becomes four here, so index 3, the empty tab, is selected
        // first, and UpdateDelayed then switches to index 0.
        SelectedTabIndex = Tabs.Count - 1; // Because Telerik lib is sh*t, first select the last tab, then after a short delay, select the first

        // The task is discarded, so GenerateFieldsCollection returns before the first tab is
        // selected.
        _ = UpdateDelayed();
    }

    /// <summary>
    /// Waits 500 ms, then selects the first tab and redraws the fields region.
    /// </summary>
    private async Task UpdateDelayed()
    {
        await Task.Delay(500);

        SelectedTabIndex = 0;

        // After Dispose, BaseParent is null and the conditional access skips the redraw.
        BaseParent?.StateHasChanged.Invoke(ViewRegions.Fields);
    }

    /// <summary>
    /// Target is the first field that is invalid or modified and not forced. A table counts only
    /// when invalid (the modified cells of a valid table are forced or read-only, none to land on)
    /// and is replaced by its own first invalid cell. An empty table that does not allow being
    /// empty first gets an error alternative on every column field and is regenerated, so it has
    /// an invalid cell to land on.
    /// </summary>
    internal override async Task<bool> MoveToNextField()
    {
        #region Sanity checks

        var parent = BaseParent;

        #region Update active field, then refresh fields - so dependencies are calculated

        // && binds tighter than ||, so the test reads (invalid, or modified and not a table) and
        // not forced. Example: a modified but valid textbox qualifies, and a forced invalid one
        // does not.
        FieldBaseViewModel FirstInvalidField = Fields.FirstOrDefault(p => (!p.IsValid || p.IsModified && p is not FieldTableViewModel) && !p.IsForced);

        if (FirstInvalidField is FieldTableViewModel tbl0)
        {
            // A table that may be empty, or that has rows, is replaced by its first invalid cell.
            // If the table reports no such cell, FirstInvalidField becomes null and the method
            // goes on to the next document.
            if (tbl0.Settings.AllowEmptyTable || tbl0.Rows.Any())
            {
                FirstInvalidField = (FirstInvalidField as FieldTableViewModel).FirstInvalidField;
            }
            else
            {
                // Every column field of the empty table gets an extra alternative with the
                // translated error text, and its ExtractionResult must be non-null for this to
                // work.
                foreach (ValidationField field in tbl0.ValidationFields) field.ExtractionResult.Alternatives.Add(new Alternative() { IsValidationConfirmed = false, ErrDescription = parent.GetTranslation("Message_TableCannotBeEmpty") });

                // The table is regenerated from the changed extraction results, so the error
                // alternatives become cells that FirstInvalidField can return.
                tbl0.GenerateTable();
                FirstInvalidField = (FirstInvalidField as FieldTableViewModel).FirstInvalidField;
            }
        }

        #region Refresh fields

        // The selection is changed when the target differs, when the current field sits on a tab
        // after the first, or when nothing is left. When the target is already selected on the
        // first tab, it is only validated again.
        if (SelectedField != FirstInvalidField || SelectedField?.TabIndex > 0 || FirstInvalidField is null)
        {
            if (FirstInvalidField is not null)
            {
                // The setter flags the field, updates the viewer and redraws, before the view is
                // asked to scroll to it.
                SelectedField = FirstInvalidField;

                // Check if the new selected field is in table. Just to make sure that the reference is working.
                if (FirstInvalidField is FieldTableFieldViewModel tbl) tbl.ParentRow.ParentTable.SelectedRow = tbl.ParentRow; // Select the table row as well
             
                // Asks the page to bring the field into view through the parent's MoveToField
                // delegate.
                MoveToField(SelectedField);
            }
            else
            {
                // Make current fields unmodified, so when we return to the document, it will automatically
                Document.ExtractionResults.Results.Where(p => p.IsValidationModified).ToList().ForEach(p => p.IsValidationModified = false);

                #region Move to next document

                // Reached only when no field needs attention; the parent then loads the next
                // document.
                await parent.MoveToNextDocument();

                #endregion
            }
        }
        else _ = await FirstInvalidField.ValidateField(DocProcess, true);

        #endregion

        #endregion

        #endregion

        // The method always returns true, so callers cannot tell from the result which path was
        // taken.
        return true;
    }

    /// <summary>
    /// Does nothing when the parent has no MoveToField handler.
    /// </summary>
    private void MoveToField(FieldBaseViewModel field)
    {
        BaseParent.MoveToField?.Invoke(field);
    }

    /// <summary>
    /// For a table cell, the view scrolls to the whole table rather than to the cell.
    /// </summary>
    internal void MoveToSelectedField()
    {
        if (SelectedField is not null)
        {
            if (SelectedField is FieldTableFieldViewModel sv2) MoveToField(sv2.ParentRow.ParentTable);
            else MoveToField(SelectedField);
        }
    }

    /// <summary>
    /// Picks the first textbox field, not the first field of any type. If the form has no textbox,
    /// nothing changes.
    /// </summary>
    internal void MoveToFirstField()
    {
        var fieldTo = Fields.FirstOrDefault(p => p is FieldTextboxViewModel);

        if (fieldTo is not null)
        {
            SelectedField = fieldTo;
            MoveToField(SelectedField);
            BaseParent.StateHasChanged(ViewRegions.Fields);
        }
    }

    /// <summary>
    /// Builds the design tabs from the saved template itself, not from a clone, so the empty tab
    /// that GenerateFieldsCollection appends to its copy does not appear here.
    /// </summary>
    internal void LoadCanvasSavedTemplate()
    {
        var template = FieldType == FieldTypes.Batch ? Settings.BatchTemplate : Settings.DocumentTemplate;

        #region Build TabItems

        TabItems.Clear();

        foreach (ValidationFormTab tbi in template.Tabs) TabItems.Add(new DesignTabItem(tbi, null));

        // Create default tab item, if needed
        if (!TabItems.Any()) TabItems.Add(new DesignTabItem(new ValidationFormTab { Name = "Main" }));

        #endregion

        // TabItems holds at least one entry at this point, so First does not throw.
        SelectedTabItem = TabItems.First();
    }

    /// <summary>
    /// The script handles the button first, and then every field is refreshed so that values the
    /// script set become visible.
    /// </summary>
    internal override void ButtonClicked(string name)
    {
        (BaseParent.ScriptEventHelper as ScriptEventHelperV).ProcessButtonClicked(Document, name, Settings.Name, BaseParent as ValidationBatchViewModel);

        RefreshAllFields();

        // When a lookup dialog is open, it is also redrawn after the script has run.
        if (BaseParent.IsLookupVisible) BaseParent.StateHasChanged?.Invoke(ViewRegions.LookupDialog);
    }

    /// <summary>
    /// Dispatches on the kind of lookup behind the button. Any other kind falls through the switch
    /// and nothing happens.
    /// </summary>
    internal override void ExecuteLookup(ValidationFormLookupButton button)
    {
        switch (button.LookupTypeObject)
        {
            case ValidationFormLookupValidationRule vr:
                ExecuteLookupValidationRule(vr.ValidationRule);
                break;

            case ValidationFormLookupLocalDatabase localDb:
                ExecuteLookupDatabase(localDb, button.DialogTitle);
                break;

            case ValidationFormLookupRelationalDatabase relDb:
                ExecuteLookupDatabase(relDb, button.DialogTitle);
                break;
        }
    }

    /// <summary>
    /// Any exception while the dialog is built, such as a missing project, an unknown database type
    /// or a missing column, is caught and reported as one generic translated error, and the dialog
    /// is not shown.
    /// </summary>
    internal override void ExecuteLookupValidationRule(ValidationRuleLookup rule, int alternativeIndex = 0)
    {
        try
        {
            #region Configure lookup dialog

            // The dialog is identified by the rule's Id, as a string.
            SCLookupDialogExternalDb lookupDialog = new(null!, rule.Id.ToString(), null!)
            {
                DialogTitle = !string.IsNullOrWhiteSpace(rule.DialogCaption)
                    ? LookupTranslation(rule.DialogCaption)
                    : BaseParent.GetTranslation("Message_Table_Lookup_Title"),
                ColumnHeaders = new(),
                InitialValues = new(),
                InstantSearch = true,
                RequireWildCard = rule.IsRequireWildcard
            };

            // Columns...
            List<IValidationRuleField> fields = rule.Fields.OrderBy(p => p.VisibleIndex).ToList();
            // Columns are ordered by VisibleIndex, and an index of 0 or below hides the column.
            // Example: indexes 0, 1, 2 give a hidden first column, followed by two visible ones in
            // that order.
            foreach (IValidationRuleField fld in fields) lookupDialog.ColumnHeaders.Add(new(fld.Name, LookupTranslation(fld.DisplayName)) { IsVisible = fld.VisibleIndex > 0 });

            // Add hidden RecordIDColumn column if needed
            if (!string.IsNullOrEmpty(rule.Database.RecordIdColumn) && !lookupDialog.ColumnHeaders.Any(p => p.BindingName.Equals(rule.Database.RecordIdColumn, StringComparison.InvariantCultureIgnoreCase)))
                lookupDialog.ColumnHeaders.Add(new(rule.Database.RecordIdColumn, rule.Database.RecordIdColumn) { IsVisible = false });

            // A file database also needs a delimiter and a resolved path, while a relational one
            // needs a table, a prefix and a provider type.
            switch (rule.Database)
            {
                case Brateria.Enterprise.Activities.Extraction.Settings.Databases.LocalDatabase localDb:
                    lookupDialog.DatabaseType = Brateria.Enterprise.Scripting.Objects.LookupDatabaseTypes.File;
                    lookupDialog.Delimiter = localDb.Delimiter;
                    // A relative path is resolved against the folder of the project file. Example:
                    // a project path of C:\P\x.proj and a connection string of a.csv give
                    // C:\P\a.csv.
                    if (Path.IsPathRooted(rule.Database.ConnectionString)) lookupDialog.ConnectionString = rule.Database.ConnectionString;

                    else lookupDialog.ConnectionString = Path.Combine(Path.GetDirectoryName(Brateria.Enterprise.Activities.Routing.Settings.ProjectsCollection.Projects.First(p => p.ProjectId == Settings.ProjectId).ProjectPath), rule.Database.ConnectionString);

                    break;

                case Brateria.Enterprise.Activities.Extraction.Settings.Databases.RelationalDatabase relDb:
                    lookupDialog.TableName = relDb.Table;
                    lookupDialog.TablePrefix = relDb.Prefix;
                    // Only the three provider types listed are mapped; any other one throws and
                    // ends in the catch below.
                    lookupDialog.DatabaseType = relDb.DbType switch
                    {
                        Brateria.Enterprise.Common.RelationalDbTypes.Oracle => LookupDatabaseTypes.Oracle,
                        Brateria.Enterprise.Common.RelationalDbTypes.MySql => LookupDatabaseTypes.MySql,
                        Brateria.Enterprise.Common.RelationalDbTypes.SqlServer => LookupDatabaseTypes.SqlServer,
                        _ => throw new Exception("Unhandled database type: " + relDb.DbType)
                    };
                    lookupDialog.ConnectionString = rule.Database.ConnectionString;
                    break;

                default:
                    throw new Exception("Unhandled database type: " + rule.Database.DatabaseType);
            }

            // Find fields and prefill the search boxes..
            #region Documents

            foreach (var fieldVal in Settings.DocumentValFields.Where(p => p.ValidationRule is not null && p.ValidationRule.Id.Equals(rule.Id) && p.ValidationRuleField.IsSearch))
            {
                // Each field flagged as search for this rule fills its column's search box and the
                // initial values from the chosen alternative. A missing column, or an index past
                // the end of Alternatives, throws.
                lookupDialog.ColumnHeaders.First(p => p.BindingName.Equals(fieldVal.ValidationRuleField.Name, StringComparison.InvariantCultureIgnoreCase)).SearchValue = fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value;
                lookupDialog.InitialValues.Add(fieldVal.ValidationRuleField.Name, fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value);
            }

            #endregion

            #region Batches

            // Same as above for fields that link the rule through the second rule slot, still
            // taken from DocumentValFields.
            foreach (var fieldVal in Settings.DocumentValFields.Where(p => p.ValidationRule2 is not null && p.ValidationRule2.Id.Equals(rule.Id) && p.ValidationRuleField2.IsSearch))
            {
                lookupDialog.ColumnHeaders.First(p => p.BindingName.Equals(fieldVal.ValidationRuleField2.Name, StringComparison.InvariantCultureIgnoreCase)).SearchValue = fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value;
                lookupDialog.InitialValues.Add(fieldVal.ValidationRuleField2.Name, fieldVal.ExtractionResult.Alternatives[alternativeIndex].Value);
            }


            #endregion

            #endregion

            // The origin tells the page that a validation rule opened the dialog, as opposed to a
            // database lookup.
            BaseParent.LookupDialog = lookupDialog;
            BaseParent.IsLookupVisible = true;
            BaseParent.LookupDialogOrigin = LookupDialogOrigins.ValidationRule;

            // Remembered here so that the closing handler writes into the same rule's fields and
            // the same alternative.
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
    /// A null result or an empty result writes nothing, and only resets the remembered rule and
    /// index.
    /// </summary>
    internal override void ExecuteLookupValidationRuleClosed(SCLookupResult result)
    {
        if (result is not null && result.Results.Any())
        {
            #region Fill document values

            foreach (ValidationField fieldVal in Settings.DocumentValFields.Where(p =>
                         p.ValidationRule is not null && p.ValidationRule.Id.Equals(ActiveLookupDialogRule.Id) && p.ValidationRuleField.IsReplace))
            {
                // When the database has a record id column, the chosen record's id and the rule's
                // DatabaseId are stored on the alternative.
                if (!string.IsNullOrEmpty(ActiveLookupDialogRule.Database.RecordIdColumn))
                {
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].RecordIndex = result.Results[ActiveLookupDialogRule.Database.RecordIdColumn];
                    fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].RecordDatabaseId = ActiveLookupDialogRule.DatabaseId;
                }

                // The value comes from the result column named by the field's rule field, and
                // DisplayValue is cleared so the new value is what is shown.
                fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].Value = result.Results[fieldVal.ValidationRuleField.Name];
                fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].DisplayValue = null;

                // The field is marked confirmed and unmodified, and the alternative valid with no
                // error, so MoveToNextField does not stop on it for the old error.
                fieldVal.ExtractionResult.IsValidationModified = false;
                fieldVal.ExtractionResult.IsValidationConfirmed = true;
                fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].IsValidationRuleValid = true;
                fieldVal.ExtractionResult.Alternatives[ActiveLookupDialogAlternativeIndex].ErrDescription = "";
            }

            #endregion

            #region Fill batch values

            foreach (ValidationField fieldVal in Settings.DocumentValFields.Where(p =>
                         p.ValidationRule2 is not null && p.ValidationRule2.Id.Equals(ActiveLookupDialogRule.Id) && p.ValidationRuleField2.IsReplace))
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

            #endregion

            // The script is told about the close only after all values are written, so it sees the
            // new values.
            BaseParent.ScriptEventHelper.ProcessLookupDialogClosed(Document, ActiveLookupDialogRule.Name, Settings.Name, result);

            MoveToNextField();
        }

        // Reset in every case, whether or not a record was chosen.
        ActiveLookupDialogRule = null;
        ActiveLookupDialogAlternativeIndex = 0;
    }

    /// <summary>
    /// Builds a dialog from a lookup button's database settings. As with the rule lookup, any
    /// exception is caught and reported as one generic error.
    /// </summary>
    internal override void ExecuteLookupDatabase(ValidationFormLookupBaseDatabase db, string dialogTitle)
    {
        try
        {
            #region Configure lookup dialog

            SCLookupDialogExternalDb lookupDialog = new(null!, db.DatabaseId.ToString(), null!)
            {
                DialogTitle = LookupTranslation(dialogTitle),
                ColumnHeaders = new(),
                InitialValues = new(),
                InstantSearch = true
            };

            // Columns...
            foreach (var fld in db.FieldVisibilities)
                lookupDialog.ColumnHeaders.Add(new(fld.Name, LookupTranslation(fld.DisplayName)) { IsVisible = true });

            // ...and Mappings, name only
            foreach (LookupFieldMapping m in db.FieldMappings)
                if (!lookupDialog.ColumnHeaders.Any(p => p.BindingName.Equals(m.LookupName)))
                    lookupDialog.ColumnHeaders.Add(new(m.LookupName) { IsVisible = false });

            switch (db.Database)
            {
                case Brateria.Enterprise.Activities.Extraction.Settings.Databases.LocalDatabase localDb:
                    lookupDialog.DatabaseType = Brateria.Enterprise.Scripting.Objects.LookupDatabaseTypes.File;
                    lookupDialog.Delimiter = localDb.Delimiter;
                    if (Path.IsPathRooted(db.Database.ConnectionString)) lookupDialog.ConnectionString = db.Database.ConnectionString;
                    else lookupDialog.ConnectionString = Path.Combine(Path.GetDirectoryName(Brateria.Enterprise.Activities.Routing.Settings.ProjectsCollection.Projects.First(p => p.ProjectId == Settings.ProjectId).ProjectPath), db.Database.ConnectionString);
                    break;

                case Brateria.Enterprise.Activities.Extraction.Settings.Databases.RelationalDatabase relDb:
                    lookupDialog.TableName = relDb.Table;
                    lookupDialog.TablePrefix = relDb.Prefix;
                    lookupDialog.ConnectionString = db.Database.ConnectionString;

                    lookupDialog.DatabaseType = relDb.DbType switch
                    {
                        Brateria.Enterprise.Common.RelationalDbTypes.Oracle => LookupDatabaseTypes.Oracle,
                        Brateria.Enterprise.Common.RelationalDbTypes.MySql => LookupDatabaseTypes.MySql,
                        Brateria.Enterprise.Common.RelationalDbTypes.SqlServer => LookupDatabaseTypes.SqlServer,
                        _ => throw new Exception("Unhandled database type: " + relDb.DbType)
                    };
                    break;

                default:
                    throw new Exception("Unhandled database type: " + db.Database.DatabaseType);
            }

            // Find fields and prefill the search boxes..
            var targetFields = FieldType == FieldTypes.Document ? Settings.DocumentValFields : Settings.BatchValFields;

            // Only mappings marked as instant search prefill the dialog. The target field must
            // exist in the list for this form's type, or First throws.
            foreach (LookupFieldMapping m in db.FieldMappings.Where(p => p.IsInstantSearch))
            {
                var fieldVal = targetFields.First(p => p.Name.Equals(m.FieldName, StringComparison.InvariantCultureIgnoreCase));
                // A mapped field with no extraction result on this document throws. The catch then
                // reports it as the generic lookup error.
                if (fieldVal.ExtractionResult is null) throw new Exception("Mapped field '" + fieldVal.Name + "' does not exist for this document");

                // Prefills from the result's Value, not from an alternative chosen by index as the
                // rule lookup does.
                lookupDialog.InitialValues.Add(m.LookupName, fieldVal.ExtractionResult.Value);
                lookupDialog.ColumnHeaders.First(p => p.BindingName.Equals(m.LookupName, StringComparison.InvariantCultureIgnoreCase)).SearchValue = fieldVal.ExtractionResult.Value;
            }
            #endregion

            // Remembered so that the closing handler can apply the same field mappings.
            ActiveLookupDialogDatabase = db;

            BaseParent.LookupDialog = lookupDialog;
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
    /// Copies every mapped column back into its field, not only the instant search ones.
    /// </summary>
    internal override void ExecuteLookupDatabaseClosed(SCLookupResult result)
    {
        if (result is not null && result.Results.Any())
        {
            var targetFields = FieldType == FieldTypes.Document ? Settings.DocumentValFields : Settings.BatchValFields;
            foreach (LookupFieldMapping m in ActiveLookupDialogDatabase.FieldMappings)
            {
                var fieldVal = targetFields.First(p => p.Name.Equals(m.FieldName, StringComparison.InvariantCultureIgnoreCase));
                fieldVal.ExtractionResult.Value = result.Results[m.LookupName];
                // Only the first alternative's DisplayValue is cleared, so Alternatives must not
                // be empty.
                fieldVal.ExtractionResult.Alternatives.First().DisplayValue = null;
                // Unlike the rule lookup, these fields are marked both modified and confirmed.
                fieldVal.ExtractionResult.IsValidationModified = true;
                fieldVal.ExtractionResult.IsValidationConfirmed = true;
            }

            // The script is told about the close with the database's name, after the values are
            // written.
            BaseParent.ScriptEventHelper.ProcessLookupDialogClosed(Document, ActiveLookupDialogDatabase.Database.Name, Settings.Name, result);
            MoveToNextField();

            // Validates whichever field MoveToNextField left selected, if any.
            SelectedField?.ValidateField(BaseParent.DocProcess, true);
        }

        // Reset in every case, whether or not a record was chosen.
        ActiveLookupDialogDatabase = null;
    }

    /// <summary>
    /// No values are written here; only the script's close handler sees the result. The method then
    /// moves on and validates the selected field.
    /// </summary>
    internal override void ExecuteLookupScriptClosed(SCLookupResult result)
    {
        BaseParent.ScriptEventHelper.ProcessLookupDialogClosed(Document, BaseParent.LookupDialog.Name, Settings.Name, result);
        MoveToNextField();
        SelectedField?.ValidateField(BaseParent.DocProcess, true);
    }

    /// <summary>
    /// Text of the form {Key} is looked up in the English translations, with every brace removed.
    /// Example: {Title} reads Values["Title"]. A missing key, or any other failure, returns the
    /// text unchanged, and text without a leading brace is returned as it is.
    /// </summary>
    private string LookupTranslation(string res)
    {
        if (res.StartsWith("{"))
        {
            if (DocProcess?.Translations is not null)
            {
                try
                {
                    return DocProcess.Translations["English"].Values[res.Replace("{", "").Replace("}", "")];
                }
                catch (Exception)
                {
                    return res;
                }
            }
        }

        return res;
    }
    #endregion

    #region Protected Methods

    /// <summary>
    /// Runs only once. With disposing true, every field is disposed before the list is cleared and
    /// dropped, and BaseParent is nulled, which makes UpdateDelayed skip its redraw.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (isDisposed) return;

        if (disposing)
        {
            Document = null!;
            Settings = null!;

            Fields?.ForEach(p => p.Dispose());
            Fields?.Clear();
            fields = null;

            BaseParent = null;
        }

        // Set on both paths, so a later call returns at once even after a call with disposing
        // false.
        isDisposed = true;
    }

    #endregion
}
