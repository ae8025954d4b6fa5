/*
 * Holds one import field's state for the entry form: the field definition, the owning fields view
 * model, and an ExtractionResult that stores the entered value and the validation outcome. Writes
 * to Value go into the ExtractionResult and are mirrored into its first alternative's
 * DisplayValue, while IsValid and ErrDescription read the validation state back from it.
 * ValidateField copies the current value into the result and runs the field's validation rule, so
 * it has to run after the value is set for IsValid to reflect that value. Selection state drives
 * the CSS class, border colour and border thickness, and Dispose drops the references to the field
 * and the parent.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Processing.Contracts;

namespace Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels
{
    public abstract class ImportFieldBaseViewModel : IDisposable
    {
        protected ImportFieldBaseViewModel(ApiImportField field, ImportFieldsViewModel parent)
        {
            this.Field = field;
            this.Parent = parent;
            // Each field starts with a fresh, non-null ExtractionResult, which Value, IsValid and
            // ErrDescription all read from.
            this.ExtractionResult = new ExtractionResult();

        }



        #region properties
        public ApiImportField Field { get; set; }

        public ImportFieldsViewModel Parent { get; set; }

        protected ExtractionResult ExtractionResult { get; set; }

        protected internal bool DisableFieldChangedEvent { get; set; } = false;
        private bool _isSelection;
        public bool IsSelection
        {
            get => _isSelection;
            // Setting selection also rewrites Class, so a Class set afterwards holds only until
            // the next selection change; deselecting resets Class to an empty string.
            set { _isSelection = value; this.Class = _isSelection ? "field-combobox-selected" : ""; }
        }

        public virtual string Class { get; set; }

        public string Name => Field?.Name;
        private string _displayName;
        public virtual string DisplayName
        {
            get
            {
                // Falls back to the field's name when no display name was set or it was set to
                // null or empty, which needs Field to still be assigned.
                if (string.IsNullOrEmpty(_displayName))
                {
                    return Field.Name;
                }
                return _displayName;
            }
            set
            {
                _displayName = value;
            }

        }

        public virtual string BorderBrush
        {
            get
            {
                // Unselected fields return null so no explicit colour is applied; selected fields
                // get the highlight colour together with the wider border below.
                if (!IsSelection) { return null; }
                return "rgba(90, 141, 237, 1)";

            }
        }

        public int BorderThickness
        {
            get
            {
                // The border is 2 for unselected and 3 for selected fields, so selection widens it
                // by one.
                if (!IsSelection) { return 2; }

                return 3;
            }
        }

        public virtual bool IsReadOnly
        {
            get
            {
                return Field.IsReadOnly;

            }
        }


        public virtual string Value
        {
            get
            {
                return ExtractionResult.Value;
            }
            set
            {
                // Null is ignored and an equal value is not rewritten; a changed value updates
                // both the result's Value and the first alternative's DisplayValue, keeping the
                // two in step.
                if (value != null && !value.Equals(ExtractionResult.Value))
                {
                    ExtractionResult.Value = value;
                    ExtractionResult.Alternatives.First().DisplayValue = value;

                }
            }
        }
        public virtual string ErrDescription
        {
            get
            {
                // An empty string is returned while IsValid holds, so an old error text in the
                // result stays hidden once the field passes, is ignored or is read-only.
                if (IsValid)
                {
                    return "";
                }
                else
                {
                    return ExtractionResult.ErrDescription;
                }
            }

        }

        public virtual bool IsValid
        {
            get
            {
                // Read-only fields count as valid whatever the rule outcome, as do fields whose
                // validation is marked as ignored.
                return ExtractionResult.IsValidationValid || ExtractionResult.IsValidationFieldIgnored || Field.IsReadOnly;
            }

        }
        #endregion



        #region methods


        /// <summary>
        /// Validate the field's validation rule and set the extraction result
        /// </summary>
        internal virtual void ValidateField()
        {

            try
            {
                var progress = new Progress<ProgressMessage>();
                // For the base class this writes the result's own value back to it; for a subclass
                // that overrides Value, this is the step that puts its current value into the
                // result before the rule runs.
                this.ExtractionResult.Value = this.Value;
                if (Field.ValidationRule != null)
                {

                    // The rule is given new, empty WorkflowDocument and BaseDocumentProcess
                    // objects, index 0 and CancellationToken.None, so it cannot be cancelled from
                    // here.
                    Field.ValidationRule.Execute(new WorkflowDocument(), this.ExtractionResult, 0, progress, System.Threading.CancellationToken.None, SrcApplications.Other, new BaseDocumentProcess(), null);
                }
                else
                {
                    // Without a rule, the first alternative's rule outcome is cleared to null
                    // rather than set to true or false.
                    this.ExtractionResult.Alternatives.First().IsValidationRuleValid = null;
                }
            }

            catch (Exception ex)
            {
                // Any exception from the rule marks every alternative as failing and stores the
                // exception message as each alternative's error text; the exception is not
                // rethrown to the caller.
                foreach (var alt in this.ExtractionResult.Alternatives)
                {
                    alt.IsValidationRuleValid = false;
                    alt.ErrDescription = ex.Message;
                }

            }

        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _isDisposed;

        protected virtual void Dispose(bool disposing)
        {
            // verhindert Mehrfachaufruf
            if (_isDisposed) return;

            // Second and later calls return at once; only the disposing path clears Parent and
            // Field, after which members that read Field, such as DisplayName and IsReadOnly, no
            // longer have it.
            if (disposing)
            {
                // Managed Resources freigeben
                this.Parent = null;
                this.Field = null;
            }

            // und am Ende das Flag setzen
            _isDisposed = true;
        }
    }
}
