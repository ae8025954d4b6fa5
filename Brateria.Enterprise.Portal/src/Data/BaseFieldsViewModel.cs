/*
 * Builds the field view models of a validation form from extraction results and keeps them tied to
 * the current document or document process. Assigning Document on a document-level form, or
 * DocProcess on a batch-level form, calls the subclass's GenerateFieldsCollection, which can use
 * AddFields to fill Fields. Assigning a document also fires the parent's document-loaded script
 * event once per document id, so BaseParent must be set before Document whenever Settings is not
 * null. Dispose disposes every field and drops the references to the document, settings, fields
 * and parent.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Scripting.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Portal.Data
{

	public abstract class BaseFieldsViewModel : IDisposable
    {
	    private List<DesignTabItem> _tabItems;
	    internal WorkflowDocument document; 
		private IDocumentProcess _docProcess;
        protected List<FieldBaseViewModel> fields;
	    protected bool isDisposed;
        public StringBuilder StringBuilder = new StringBuilder();

	    #region Abstract methods

        internal abstract Task<bool> MoveToNextField();

        internal abstract void ExecuteLookupValidationRule(ValidationRuleLookup rule, int alternativeIndex = 0);

        internal abstract void ExecuteLookupDatabaseClosed(SCLookupResult res);

        internal abstract void ExecuteLookupScriptClosed(SCLookupResult res);

        internal abstract void ExecuteLookupValidationRuleClosed(SCLookupResult res);

        internal abstract void ExecuteLookupDatabase(ValidationFormLookupBaseDatabase db, string dialogTitle);
        internal abstract void ButtonClicked(string name);
        internal abstract void GenerateFieldsCollection(IExtractionResults results);
        internal abstract void ExecuteLookup(ValidationFormLookupButton button);

        public abstract FieldBaseViewModel SelectedField { get; set; }
        #endregion

        public BaseBatchViewModel BaseParent { get; set; }

        public IAlternative LastValidatedAlternative { get; set; }
		/// <summary>
		/// Created on first read, so callers never see null.
		/// </summary>
		public List<DesignTabItem> TabItems => _tabItems ?? (_tabItems = new List<DesignTabItem>());

		public List<ValidationFormTab> Tabs { get; set; }

        public DesignTabItem SelectedTabItem { get; set; }

		public int SelectedTabIndex { get; set; }

        public WorkflowDocument Document
        {
	        get => document;
	        set
	        {
		        // Assigning the same instance again does nothing, so fields are not rebuilt and
		        // the script event is not raised twice.
		        if (!ReferenceEquals(document, value))
		        {
			        document = value;

			        if (document != null)
			        {
				        if (FieldType == FieldTypes.Document && value is not null)
				        {
					        GenerateFieldsCollection(document.ExtractionResults);
				        }

				        // BaseParent.DocumentLoadedProcessedIds records ids across documents.
				        // Switching from document A to B and back to A raises the event for A only
				        // the first time. Settings must be a SettingsProfile here, because it is
				        // cast to pass its Name.
				        if (Settings != null && !BaseParent.DocumentLoadedProcessedIds.Contains(document.DocumentId))
				        {
					        BaseParent.DocumentLoadedProcessedIds.Add(document.DocumentId);
					        BaseParent.ScriptEventHelper.ProcessDocumentLoaded(value,((SettingsProfile)Settings).Name);
				        }
			        }
		        }
	        }
        }

        public IDocumentProcess DocProcess
        {
	        get => _docProcess;
	        set
            {
	            if (!ReferenceEquals(_docProcess, value))
	            {
		            _docProcess = value;

		            // Batch-level forms take their fields from the process's results. Setting null
		            // keeps the current Fields.
		            if (FieldType == FieldTypes.Batch && _docProcess is not null)
		            {
			            GenerateFieldsCollection(_docProcess.ExtractionResults);
                    }
                }
            }
        }

        public ValidationSettings Settings { get; set; }

        public FieldTypes FieldType { get; set; }

        internal void RefreshAllFields()
        {
            BaseParent.StateHasChanged(ViewRegions.Fields); // This will refresh the fields
        }

        internal void RefreshAllComboboxItems()
        {
            // Only combobox fields reload their items. Other field types are left as they are.
            foreach (var field in Fields.Where(p => p is FieldComboboxViewModel))
            {
                ((FieldComboboxViewModel)field).RefreshItems();
            }
        }

        public List<FieldBaseViewModel> Fields
        {
            get
            {
                // Created lazily. Dispose nulls the backing field, so a read after disposal
                // returns a new empty list.
                if (fields == null)
                {
                    fields = new List<FieldBaseViewModel>();
                }

                return fields;
            }
        }

        protected void AddFields(IExtractionResults results, ValidationField fieldVal, ValidationFormTemplate template, int tabIndex)
        {
            // The extraction result is matched by name, ignoring case, and the first match wins.
            // If there is no match, the field gets no view model at all.
            var extRes = results.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(fieldVal.Name, StringComparison.InvariantCultureIgnoreCase));

            if (fieldVal != null && extRes != null)
            {
                fieldVal.ExtractionResult = extRes;

                if (fieldVal.IsVisible)
                {
                    // Fields that belong to a template table are grouped under one
                    // FieldTableViewModel per table id, which is created for the first member and
                    // reused for the rest. For example, two columns of the same table give one
                    // table view model holding two ValidationFields. Table view models get no
                    // TabIndex here.
                    var table = template.GetFieldTable(extRes.ExtractionField.Name);

                    if (table != null)  // this is a virtual field
                    {
                        var tableField = Fields.FirstOrDefault(p => p is FieldTableViewModel tableVm && tableVm.Settings.Id == table.Id) as FieldTableViewModel;

                        if (tableField == null)
                        {
                            tableField = new FieldTableViewModel(table, this);
                            // The Fields read above has already created the list, so the backing
                            // field is not null.
                            fields.Add(tableField);
                        }

                        tableField.ValidationFields.Add(fieldVal);
                    }
                    else
                    {
                        // Any DesignFieldType other than Checkbox or Combobox becomes a textbox.
                        switch (fieldVal.DesignFieldType)
                        {
                            case DesignFieldTypes.Checkbox:
                                Fields.Add(new FieldCheckboxViewModel(fieldVal, this) {TabIndex = tabIndex});
                                break;

                            case DesignFieldTypes.Combobox:
                                Fields.Add(new FieldComboboxViewModel(fieldVal, this) { TabIndex = tabIndex });
                                break;

                            default:
                                Fields.Add(new FieldTextboxViewModel(fieldVal, this) {TabIndex = tabIndex});
                                break;
                        }
                    }
                }
            }
        }

        #region dispose

        //to deal with IDisposable
        public virtual void Dispose()
        {
	        Dispose(true);
	        GC.SuppressFinalize(this);
        }

        //the final dispose logic for IDisposable 
        protected virtual void Dispose(bool disposing)
        {
	        // A second Dispose call returns here, so fields are not disposed twice.
	        if (isDisposed)
		        return;
	        //managed resources dispose, such as closing the connection that you opened
	        if (disposing)
	        {
		        // This goes through the setter. With null it only stores the value, and no fields
		        // are generated and no event is raised.
		        this.Document = null;
		        this.Settings = null;

		        this.Fields?.ForEach(p => p.Dispose());
		        this.Fields?.Clear();
                this.fields = null;
		        this.BaseParent = null;
	        }
	        //unmanaged resources dispose, such as close a IO process or release unmanaged memory 
	        //since there is no unmanaged resource, no need to implement any logic here
	        isDisposed = true;
        }
        #endregion
    }
}
