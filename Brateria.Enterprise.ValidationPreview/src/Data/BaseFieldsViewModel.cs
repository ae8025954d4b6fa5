/*
 * Builds and holds the field view models for one validation form, for either a single document or
 * a whole batch, as chosen by FieldType. Assigning Document (document mode) or DocProcess (batch
 * mode) calls the abstract GenerateFieldsCollection with that object's extraction results. Derived
 * classes implement GenerateFieldsCollection, and AddFields turns one ValidationField into a
 * checkbox, combobox or textbox view model, or adds it to a shared table view model. Assigning a
 * document also fires the script's document-loaded event, at most once per document id, through
 * the BaseParent it shares with its siblings. Dispose releases fields, settings and the parent
 * link.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace Brateria.Enterprise.ValidationPreview.Data
{
    public abstract class BaseFieldsViewModel
    {
        public StringBuilder StringBuilder = new StringBuilder();

        /// <summary>
        /// Created on first read of TabItems, so callers never see null.
        /// </summary>
        private List<DesignTabItem>? _tabItems;

        /// <summary>
        /// Backing field for Document; write it through the property, or fields are not regenerated
        /// and the load event does not fire.
        /// </summary>
        internal WorkflowDocument? document;

        private IDocumentProcess? _docProcess;

        protected List<FieldBaseViewModel>? fields;

        protected bool isDisposed;


        /// <summary>
        /// Derived view models supply navigation, lookup handling and field generation; the base
        /// class itself only calls GenerateFieldsCollection, from the Document and DocProcess
        /// setters.
        /// </summary>
        internal abstract void MoveToNextField();

        internal abstract void ExecuteLookupValidationRule(ValidationRuleLookup rule, int alternativeIndex = 0);


        internal abstract void ExecuteLookupDatabaseClosed(SCLookupResult res);

        internal abstract void ExecuteLookupScriptClosed(SCLookupResult res);

        internal abstract void ExecuteLookupValidationRuleClosed(SCLookupResult res);

        internal abstract void ExecuteLookupDatabase(ValidationFormLookupBaseDatabase db, string? dialogTitle);

        internal abstract void ButtonClicked(string name);

        internal abstract void GenerateFieldsCollection(IExtractionResults results);

        internal abstract void ExecuteLookup(ValidationFormLookupButton button);

        public abstract FieldBaseViewModel? SelectedField { get; set; }

        /// <summary>
        /// Gives access to the shared DocumentLoadedProcessedIds, the ScriptEventHelper and the
        /// StateHasChanged refresh; Dispose sets it to null.
        /// </summary>
        public BaseBatchViewModel BaseParent { get;  set; }

        public IAlternative? LastValidatedAlternative { get; set; } 

        public List<DesignTabItem> TabItems
        {
            get
            {
                if (_tabItems == null)
                {
                    _tabItems = new List<DesignTabItem>();
                }
                return _tabItems;
            }
        }

        public List<ValidationFormTab>? Tabs { get; set; }

        public DesignTabItem? SelectedTabItem { get; set; }

        public int SelectedTabIndex { get; set; }

        public WorkflowDocument? Document
        {
            get => document;
            set
            {
                // Assigning the same instance again does nothing, so fields are not rebuilt and no
                // load event fires.
                if (document != value)
                {
                    document = value;
                    if (document != null)
                    {
                        // Only document-mode view models rebuild from the document; batch-mode
                        // ones rebuild from DocProcess instead.
                        if (FieldType == FieldTypes.Document && value != null)
                        {
                            GenerateFieldsCollection(document.ExtractionResults);
                        }
                        // The id is recorded on the parent before the script runs, so the event
                        // fires once per document id across all view models sharing that parent,
                        // even if the document is assigned again later; without Settings there is
                        // no script name, so it is skipped.
                        if (Settings != null && !BaseParent.DocumentLoadedProcessedIds.Contains(document.DocumentId))
                        {
                            BaseParent.DocumentLoadedProcessedIds.Add(document.DocumentId);
                            BaseParent.ScriptEventHelper.ProcessDocumentLoaded(value, Settings.Name);
                        }
                    }
                }
            }
        }

        public IDocumentProcess? DocProcess
        {
            get => _docProcess;
            set
            {
                // Same-instance assignment is a no-op, as in the Document setter.
                if (_docProcess != value)
                {
                    _docProcess = value;
                    if (FieldType == FieldTypes.Batch && value != null)
                    {
                        GenerateFieldsCollection(_docProcess.ExtractionResults);
                    }
                }
            }
        }

        public ValidationSettings? Settings { get; set; }

        public FieldTypes FieldType { get; set; }

        internal void RefreshAllFields()
        {
            // Redraws only the fields region of the parent view.
            BaseParent.StateHasChanged(ViewRegions.Fields);
        }

        internal void RefreshAllComboboxItems()
        {
            // Filters to combobox view models before the cast in the foreach, so other field types
            // are never cast.
            foreach (FieldComboboxViewModel field in Fields.Where(p => p is FieldComboboxViewModel))
            {
                field.RefreshItems();
            }
        }


        public List<FieldBaseViewModel> Fields
        {
            get
            {
                if (fields == null)
                {
                    fields = new List<FieldBaseViewModel>();
                }
                return fields;
            }
        }

        /// <summary>
        /// Adds nothing when no extraction result matches the field's name or when the field is
        /// hidden; tabIndex is applied to single-field view models only, not to tables.
        /// </summary>
        protected void AddFields(IExtractionResults results, ValidationField fieldVal, ValidationFormTemplate template, int tabIndex)
        {
            // Names are matched case-insensitively and the first match wins.
            IExtractionResult? e = results.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldVal.Name, StringComparison.InvariantCultureIgnoreCase));

            if ((fieldVal != null) && (e != null))
            {
                // The match is stored on the field even when it is hidden, so hidden fields still
                // carry their extraction result.
                fieldVal.ExtractionResult = e;
                if (fieldVal.IsVisible)
                {
                    ValidationFormTable? table = template.GetFieldTable(e.ExtractionField.Name);

                    // The first field of a table creates its FieldTableViewModel and adds it to
                    // Fields, and later fields with the same table Id join that instance, so each
                    // table appears once however many of its fields are added.
                    if (table != null)
                    {
                        // find table view model:
                        FieldTableViewModel? vm = Fields.FirstOrDefault(p => p is FieldTableViewModel pm && pm.Settings.Id == table.Id) as FieldTableViewModel;
                        if (vm == null)
                        {
                            vm = new FieldTableViewModel(table, this);
                            Fields.Add(vm);
                        }
                        vm.ValidationFields.Add(fieldVal);
                    }
                    else
                    {
                        // Every design type other than checkbox and combobox falls back to a
                        // textbox.
                        switch (fieldVal.DesignFieldType)
                        {
                            case DesignFieldTypes.Checkbox:
                                Fields.Add(new FieldCheckboxViewModel(fieldVal, this) { TabIndex = tabIndex });
                                break;
                            case DesignFieldTypes.Combobox:
                                Fields.Add(new FieldComboboxViewModel(fieldVal, this) { TabIndex = tabIndex });
                                break;
                            default: 
                                Fields.Add(new FieldTextboxViewModel(fieldVal, this) { TabIndex = tabIndex });
                                break;
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once because of isDisposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            if (disposing)
            {
                // Going through the Document setter with null only clears the backing field; the
                // setter regenerates nothing and fires no event for null.
                Document = null;
                Settings = null;
                // Each field view model is disposed before the list is cleared and dropped, and
                // the parent link is released last.
                Fields?.ForEach(p => { p.Dispose(); });
                Fields?.Clear();
                fields = null;
                BaseParent = null;
            }
            isDisposed = true;
        }
    }
}
