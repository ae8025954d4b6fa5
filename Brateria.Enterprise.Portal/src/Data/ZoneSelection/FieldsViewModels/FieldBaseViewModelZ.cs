/*
 * Wraps one ZoneSelectionField for editing and confirmation, reading and writing its
 * ExtractionResult flags and alternatives directly instead of keeping its own copies. Editing
 * Value sets the modified flag. ValidateField later clears that flag, marks the result confirmed
 * and, when the field is valid or ignored, asks the parent FieldsViewModelZ to move to the next
 * field. A per-instance semaphore stops overlapping ValidateField calls on the same field from
 * running their confirmation steps together. Dispose drops the Parent and Field references, so any
 * member that reads them fails afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.FieldsViewModels
{
    /// <summary>
    /// Base class for field view model
    /// </summary>
    public abstract class FieldBaseViewModelZ:IDisposable
    {
        /// <summary>
        /// Lets one caller in at a time. ValidateField waits on it and releases it in its finally
        /// block, so early returns and exceptions both free it.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        public FieldBaseViewModelZ(ZoneSelectionField field, FieldsViewModelZ parent)
        {
            Field = field;
            Parent = parent;
        }

        /// <summary>
        /// Reference to parent Field
        /// </summary>
        public FieldsViewModelZ Parent { get; set; }

        /// <summary>
        /// Field
        /// </summary>
        public ZoneSelectionField Field { get; set; }

        /// <summary>
        /// Value of current field
        /// </summary>
        public virtual String Value
        {
            get
            {
                // Reading joins the Value of every alternative with "|", so alternatives "12" and
                // "34" give "12|34". The setter writes only the first alternative.
                return string.Join("|", Field.ExtractionResult.Alternatives.Select(p => p.Value));
            }
            set
            {
                Field.ExtractionResult.Value = value;
                Field.ExtractionResult.Alternatives.First().DisplayValue = value;
                // A blank value also clears the first alternative's Line, so a SelectionZoneZ
                // built on that alternative reports 0 for X, Y, Width and Height.
                if (String.IsNullOrWhiteSpace(value))
                {
                    Field.ExtractionResult.Alternatives.First().Line = null;
                }
                IsModified = true;
            }
        }

        /// <summary>
        /// Is current field valid
        /// </summary>
        public virtual bool IsValid
        {
            get
            {
                // A field counts as valid when it passed validation or is marked as ignored.
                return Field.ExtractionResult.IsValidationValid || Field.ExtractionResult.IsValidationFieldIgnored;
            }

        }

        /// <summary>
        /// Is current field modified
        /// </summary>
        public virtual bool IsModified
        {
            get
            {
                return Field.ExtractionResult.IsValidationModified;
            }
            set
            {
                Field.ExtractionResult.IsValidationModified = value;
            }
        }

        #region Convalidate

        /// <summary>
        /// Convalidate the current field
        /// </summary>
        internal async virtual void ValidateField(IDocumentProcess docProcess)
        {
            try
            {
                Log.Debug("Start ValidateField");
                await _semaphoreSlim.WaitAsync();

                // There is nothing to confirm when the field is unchanged and already valid. This
                // return also skips the refresh-flag reset after the finally block.
                if (!IsModified && IsValid)
                    return;

                // Convalidate Field
                IsModified = false;
                Field.ExtractionResult.IsValidationConfirmed = true;
                // Stores the joined form from the Value getter, so with several alternatives the
                // stored value holds all of them separated by "|".
                Field.ExtractionResult.Value = Value;
                // Ignored fields advance without touching the first alternative's rule result.
                if (Field.ExtractionResult.IsValidationFieldIgnored)
                {
                    await Parent.MoveToNextField();
                    return;
                }
                // Clears the first alternative's rule outcome before the validity check. An
                // invalid field stays current because MoveToNextField is not called for it.
                Field.ExtractionResult.Alternatives.First().IsValidationRuleValid = null;

                if (Field.ExtractionResult.IsValidationValid)
                {
                    await Parent.MoveToNextField();
                }
                Log.Debug("End ValidateField");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error validating field {Name}", Field.ExtractionResult.ExtractionField.Name);
                // Reports the failure through the grandparent with a message key and the field
                // name. The finally block still releases the semaphore.
                Parent.Parent.SendError("Message_Error_FieldValidation", new string[] { Field.ExtractionResult.ExtractionField.Name }, "");
            }
            finally
            {
                _semaphoreSlim.Release();
            }
            // Runs only when the try block finished without returning, either normally or through
            // the catch. Once any result has its refresh-required flag set, it clears that flag on
            // every result.
            if (Parent.Document != null)
            {
                if (Parent.Document.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
                {
                    Parent.Document.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }
            }
        }
        #endregion

        #region Dispose

        private bool _isDisposed;

        public void Dispose()
        {
            Log.Debug("Disposing FieldBase");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Log.Debug("Disposing FieldBase {disposing}", disposing);
            // Calls after the first one do nothing.
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Clear references
                Parent = null;
                Field = null;
            }

            _isDisposed = true;
        }
        #endregion
    }
}
