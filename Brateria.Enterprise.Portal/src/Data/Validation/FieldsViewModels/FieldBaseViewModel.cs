/*
 * Wraps one ValidationField and its parent BaseFieldsViewModel so a validation screen can show and
 * edit the field. Selection state drives styling, and the field's training state and first
 * alternative drive an indicator color and a translated tooltip, both looked up through
 * Parent.BaseParent. User edits go into Field.ExtractionResult and its alternatives, and the
 * training toggles move TrainingState between Extracted and one other state, reporting each change
 * through SendMessage. ValidateField runs the formatter, then up to two rules, refreshing every
 * field after each rule and moving to the next field on success. Dispose clears Field and Parent,
 * after which most members throw when read.
 */
using Microsoft.AspNetCore.Components.RenderTree;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels
{
    /// <summary>
    /// Abstract base for the field view models; Class, DisplayName, BorderBrush, Value, IsReadOnly,
    /// IsValid, IsModified, IsConfirmed, IsForced, UpdateFieldValue and ValidateField are virtual
    /// so subclasses can change them.
    /// </summary>
    public abstract class FieldBaseViewModel : IDisposable
    {
        private bool _isSelection;
        private string _displayName;
        private bool _isDisposed;
        protected internal bool DisableFieldChangedEvent { get; set; }

        public FieldBaseViewModel(ValidationField field, BaseFieldsViewModel parent)
        {
            Field = field;
            Parent = parent;
        }

        public ValidationField Field { get; set; }

        public BaseFieldsViewModel Parent { get; set; }

        public int TabIndex { get; set; }

        /// <summary>
        /// Setting this also rewrites Class: true gives "field-combobox-selected" and false gives
        /// an empty string. BorderBrush and BorderThickness read IsSelection itself, so an override
        /// of Class does not change them.
        /// </summary>
        public bool IsSelection
        {
            get => _isSelection;

            set
            {
                _isSelection = value;

                if (_isSelection)
                {
                    Class = "field-combobox-selected";
                }
                else
                {
                    Class = "";
                }
            }
        }

        public virtual string Class { get; set; }

        /// <summary>
        /// Uses a null-conditional read, so it yields null instead of throwing once Dispose has
        /// cleared Field.
        /// </summary>
        public string Name => Field?.Name;

        /// <summary>
        /// An explicitly set name wins only when it is non-empty; assigning null or "" falls back
        /// to Field.Name again.
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_displayName))
                {
                    return _displayName;
                }

                return Field.Name;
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
                if (IsSelection)
                {
                    return "rgba(90, 141, 237, 1)";
                }

                return null;
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. A state outside the four
        /// listed ones falls through to the link check. That check also succeeds when there are no
        /// alternatives at all, because FirstOrDefault gives null and ?.Line is then null.
        /// </summary>
        public string TrainingIndicatorColor
        {
            get
            {
                if (Field.ExtractionResult.TrainingState == TrainingStates.HasBeenTrained)
                {
                    return "#39DA8A";
                }
                else if (Field.ExtractionResult.TrainingState == TrainingStates.AwaitingTraining)
                {
                    return "#FF5B5C";
                }
                else if (Field.ExtractionResult.TrainingState == TrainingStates.NeverExtract)
                {
                    return "#FDAC41";
                }
                else if (Field.ExtractionResult.TrainingState == TrainingStates.CanBeTrained)
                {
                    return "#5A8DEE";
                }
                else if (Field.ExtractionResult.Alternatives.FirstOrDefault()?.Line == null)
                {
                    return "#B3C0CE4D";
                }

                return "black";
            }
        }

        /// <summary>
        /// Follows the same order of checks as TrainingIndicatorColor, so each color has its own
        /// tooltip key, translated through Parent.BaseParent.
        /// </summary>
        public string TrainingIndicatorToolTip
        {
            get
            {
                if (Field.ExtractionResult.TrainingState == TrainingStates.HasBeenTrained)
                {
                    return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWasTrained_ToolTip");
                }
                else if (Field.ExtractionResult.TrainingState == TrainingStates.AwaitingTraining)
                {
                    return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWillBeRemoved_ToolTip");
                }
                else if (Field.ExtractionResult.TrainingState == TrainingStates.NeverExtract)
                {
                    return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWillNeverBeExtracted_ToolTip");
                }
                else if (Field.ExtractionResult.TrainingState == TrainingStates.CanBeTrained)
                {
                    return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWillBeTrained_ToolTip");
                }
                else if (Field.ExtractionResult.Alternatives.FirstOrDefault()?.Line == null)
                {
                    return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldHasNoLinkedZone_ToolTip");
                }

                return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldCanBeTrained_ToolTip");
            }
        }

        /// <summary>
        /// Returns false without the ValTraining claim. For a ComboLocator, the first combo item
        /// whose locator is ITrainable decides. The field also needs training activated on that
        /// locator and must not be read-only. An InvoiceLocator field named TAXTOTAL, compared
        /// case-insensitively, is never trainable.
        /// </summary>
        public bool IsTrainable
        {
            get
            {
                if (!Parent.BaseParent.HasGeneralClaim(ClaimTypesGeneral.ValTraining))
                {
                    return false;
                }
                ILocator locator = Field.ExtractionResult.ExtractionField.Locator;
                ITrainable trainable = locator as ITrainable;
                if (locator is ComboLocator comboLocator)
                {
                    trainable = comboLocator.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
                }

                if (trainable != null && trainable.TrainingActivated && !Field.IsReadOnly)
                {
                    if (trainable is InvoiceLocator 
                        && Field.ExtractionResult.ExtractionField.LocatorField.Name.Equals("TAXTOTAL", StringComparison.OrdinalIgnoreCase))
                    {
                        // the TAX TOTAL field is a calculation
                        return false;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Selected fields get a thicker border: 3 when selected, 2 otherwise.
        /// </summary>
        public int BorderThickness
        {
            get
            {
                if (IsSelection)
                {
                    return 3;
                }

                return 2;
            }
        }

        /// <summary>
        /// A field counts as read-only if the field itself is read-only or its result is marked as
        /// ignored for validation.
        /// </summary>
        public virtual bool IsReadOnly => Field.IsReadOnly || Field.ExtractionResult.IsValidationFieldIgnored;

        /// <summary>
        /// The getter joins the values of all alternatives with "|". For example, alternatives "A"
        /// and "B" give "A|B", and no alternatives give "".
        /// </summary>
        public virtual string Value
        {
            get
            {
                return String.Join("|", Field.ExtractionResult.Alternatives.Select(p => p.Value));
            }
            // The setter compares against ExtractionResult.Value, not the joined getter value.
            // Null or an unchanged value does nothing, so IsModified stays as it was.
            set
            {
                if (value != null && !value.Equals(Field.ExtractionResult.Value))
                {
                    Field.ExtractionResult.Value = value;
                    // First() throws on an empty alternatives list, so this setter needs at least
                    // one alternative.
                    Field.ExtractionResult.Alternatives.First().DisplayValue = value;
                    // A blank value unlinks the zone. With TrainingState set to Extracted below,
                    // the indicator then shows the no-linked-zone color and tooltip.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        Field.ExtractionResult.Alternatives.First().Line = null;
                    }

                    IsModified = true;
                    Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
                }
            }
        }

        /// <summary>
        /// The error text is shown only when the field is invalid, modified or forced; otherwise
        /// the result is an empty string.
        /// </summary>
        public virtual string ErrDescription
        {
            get
            {
                if (!IsValid || IsModified || IsForced)
                {
                    return Field.ExtractionResult.ErrDescription;
                }
                return "";
            }
        }

        public virtual bool IsValid => Field.ExtractionResult.IsValidationValid || Field.ExtractionResult.IsValidationFieldIgnored ||
            //the fields are valid if they are readonly. 
            Field.IsReadOnly;

        /// <summary>
        /// A read-only field never reports modified. The setter also stores false for it, even when
        /// true is assigned.
        /// </summary>
        public virtual bool IsModified
        {
            get => Field.ExtractionResult.IsValidationModified && !Field.IsReadOnly;
            set => Field.ExtractionResult.IsValidationModified = value && !Field.IsReadOnly;
        }

        public virtual bool IsConfirmed => Field.ExtractionResult.IsValidationConfirmed || Field.IsReadOnly;

        public virtual bool IsForced
        {
            get => Field.ExtractionResult.IsValidationForced;

            set => Field.ExtractionResult.IsValidationForced = value;
        }

        /// <summary>
        /// Toggles training. CanBeTrained goes back to Extracted. Any other state becomes
        /// CanBeTrained, but only if the first alternative has a linked line; otherwise it becomes
        /// Extracted with a not-linked message. Every branch reports through SendMessage with the
        /// field Name.
        /// </summary>
        internal void UpdateTrainingIndicator()
        {
            if(Field.ExtractionResult.TrainingState == TrainingStates.CanBeTrained)
            {
                Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
                Parent.BaseParent.SendMessage("Message_FieldNotEnabledForTraining", new string[] { Name });
            }
            //that is only possible if the reference value is defined
            else if (Field.ExtractionResult.Alternatives.Any() && Field.ExtractionResult.Alternatives.First().Line != null)
            {
                //Activate field for training
                Field.ExtractionResult.TrainingState = TrainingStates.CanBeTrained;
                Parent.BaseParent.SendMessage("Message_FieldNowEnabledForTraining", new string[] { Name });
            }
            else
            {
                Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
                Parent.BaseParent.SendMessage("Message_FieldNotLinkedNoTraining", new string[] { Name });
            }
        }
        /// <summary>
        /// Toggles removal from training: AwaitingTraining goes back to Extracted, and any other
        /// state, for example HasBeenTrained, becomes AwaitingTraining.
        /// </summary>
        internal void UntrainField()
        {
            if (Field.ExtractionResult.TrainingState == TrainingStates.AwaitingTraining)
            {
                Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
                Parent.BaseParent.SendMessage("Message_FieldNotRemovedFromTraining", new string[] { Name });
            }
            else
            {
                Field.ExtractionResult.TrainingState = TrainingStates.AwaitingTraining;
                Parent.BaseParent.SendMessage("Message_FieldRemovedForTraining", new string[] { Name });
            }

        }

        /// <summary>
        /// Toggles exclusion from extraction: NeverExtract goes back to Extracted, and any other
        /// state becomes NeverExtract.
        /// </summary>
        internal void PreventExtraction()
        {
            if (Field.ExtractionResult.TrainingState == TrainingStates.NeverExtract)
            {
                Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
                Parent.BaseParent.SendMessage("Message_FieldNotRemovedForExtraction", new string[] { Name });
            }
            else
            {
                Field.ExtractionResult.TrainingState = TrainingStates.NeverExtract;
                Parent.BaseParent.SendMessage("Message_FieldNeverUsedForExtraction", new string[] { Name });
            }
        }

        /// <summary>
        /// Applies a value picked on the page. It builds a one-word OCR line from the given box and
        /// page, then replaces all alternatives with a single modified alternative. The getter of
        /// Value reads alternatives, so it returns the new text afterwards, but
        /// ExtractionResult.Value is not set here. Returns early when Field is null, for example
        /// after Dispose.
        /// </summary>
        public virtual void UpdateFieldValue(string value, double x1, double y1, double width, double height, int pageIndex, int mediaIndex)
        {
            if (Field == null)
            {
                return;
            }

            IsModified = true;

            OcrWord word = new OcrWord
            {
                PageIndex = pageIndex,
                Height = height,
                Left = x1,
                Top = y1,
                Text = value,
                Width = width
            };

            OcrLine line = new OcrLine();
            line.Words.Add(word);
            Alternative alternative = new Alternative
            {
                MediaIndex = mediaIndex,
                Line = line,
                Value = value,
                IsValidationModified = true
            };
            // Runs while the old alternatives are still in the list, before they are cleared
            // below.
            alternative.InheritPropertiesFromResult(Field.ExtractionResult);

            Field.ExtractionResult.Alternatives.Clear();
            Field.ExtractionResult.Alternatives.Add(alternative);

            // Finds the trainable locator the same way IsTrainable does, including the first
            // trainable item of a ComboLocator.
            ILocator locator = Field.ExtractionResult.ExtractionField.Locator;
            ITrainable trainable = locator as ITrainable;
            if (locator is ComboLocator comboLocator)
            {
                trainable = comboLocator.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
            }

            // With no trainable locator, TrainingState keeps its previous value. Users without the
            // ValTraining claim get Extracted rather than CanBeTrained.
            if (trainable != null)
            {
                if (!Parent.BaseParent.HasGeneralClaim(ClaimTypesGeneral.ValTraining))
                {
                    // do not allow training of fields
                    Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
                }
                else
                {
                    Field.ExtractionResult.TrainingState = TrainingStates.CanBeTrained;
                }
            }
            // Asks the page to re-render the fields region so the new value and indicator appear.
            Parent.BaseParent.StateHasChanged(ViewRegions.Fields);
        }

        /// <summary>
        /// Same toggle as UntrainField, but the message carries DisplayName instead of Name and it
        /// is reachable from subclasses.
        /// </summary>
        protected void Untrain()
        {
            if (Field.ExtractionResult.TrainingState == TrainingStates.AwaitingTraining)
            {
                Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
                Parent.BaseParent.SendMessage("Message_FieldNotRemovedFromTraining", new string[] { DisplayName });
            }
            else
            {
                Field.ExtractionResult.TrainingState = TrainingStates.AwaitingTraining;
                Parent.BaseParent.SendMessage("Message_FieldRemovedForTraining", new string[] { DisplayName });
            }
        }

        /// <summary>
        /// Sets IsForced on every sibling field whose first or second rule is the same multi-field
        /// rule as either rule of this field. This field matches itself, so it is forced too.
        /// </summary>
        private void UpdateLinkedFieldsForced(bool isForced)
        {
            BaseFieldsViewModel docParent = Parent;

            if (Field.ValidationRule is IValidationRuleMulti)
            {
                //if some ones field rule matches mine
                docParent.Fields
                    .Where(p => p.Field?.ValidationRule == Field.ValidationRule || p.Field?.ValidationRule2 == Field.ValidationRule)
                    .ToList()
                    .ForEach(p => p.IsForced = true);
            }

            if (Field.ValidationRule2 is IValidationRuleMulti)
            {
                docParent.Fields
                    .Where(p => p.Field?.ValidationRule == Field.ValidationRule2 || p.Field?.ValidationRule2 == Field.ValidationRule2)
                    .ToList()
                    .ForEach(p => p.IsForced = true);
            }
        }

        /// <summary>
        /// Returns at once when the field is unmodified and already valid. Otherwise it clears
        /// IsModified, confirms the field and copies the joined Value into ExtractionResult.Value.
        /// Forced or ignored fields skip the formatter and rules. The second rule runs only when
        /// the first passes or the field is always valid. Each result returns true, including after
        /// an exception, which is caught and written onto the alternatives.
        /// </summary>
        internal virtual async Task<bool> ValidateField(IDocumentProcess docProcess, bool moveToNextField = true)
        {
            if (!IsModified && IsValid)
            {
                return true;
            }

            System.Console.WriteLine("validation field:" + Name);

            try
            {
                IsModified = false;
                Progress<ProgressMessage> progress = new Progress<ProgressMessage>();
                BaseFieldsViewModel bfvm = Parent;
                Field.ExtractionResult.IsValidationConfirmed = true;
                Field.ExtractionResult.Value = Value;

                if (IsForced || Field.ExtractionResult.IsValidationFieldIgnored)
                {
                    if (moveToNextField)
                    {
                        await bfvm.MoveToNextField();
                    }
                    return true;
                }

                // The formatter runs before any rule, so rules see the formatted value.
                Field.Formatter?.Execute(null, Field.ExtractionResult, 0, progress, CancellationToken.None, SrcApplications.ValidationModule);

                if (Field.ValidationRule != null)
                {
                    IValidationRuleResult validationResult;

                    // A multi-field rule is evaluated over every extraction result in the
                    // document. RefreshAllFields follows because such a rule can change fields
                    // other than this one.
                    if (Field.ValidationRule is IValidationRuleMulti)
                    {
                        validationResult = (Field.ValidationRule as IValidationRuleMulti).ExecuteMulti(bfvm.Document, bfvm.Document.ExtractionResults.Results, docProcess, 0, progress, CancellationToken.None, bfvm.Settings);
                        bfvm.RefreshAllFields();

                        if (validationResult.IsValidAll || Field.IsAlwaysValid)
                        {
                            //IsValidationValid = signalwerte gut mehrere rules

                            if (Field.ValidationRule2 != null)
                            {
                                if (Field.ValidationRule2 is IValidationRuleMulti)
                                {
                                    validationResult = (Field.ValidationRule2 as IValidationRuleMulti).ExecuteMulti(bfvm.Document, bfvm.Document.ExtractionResults.Results, docProcess, 0, progress, CancellationToken.None, bfvm.Settings);
                                    bfvm.RefreshAllFields();

                                    if (!validationResult.IsValidAll && !Field.IsAlwaysValid)
                                    {
                                        // A failing lookup rule opens the lookup only on the
                                        // second failure of the same first alternative in a row.
                                        // The first failure just remembers that alternative in
                                        // LastValidatedAlternative. The lookup then runs and the
                                        // memory is reset, so a third failure starts the count
                                        // over.
                                        if (Field.ValidationRule2 is ValidationRuleLookup && bfvm.LastValidatedAlternative == Field.ExtractionResult.Alternatives.FirstOrDefault())
                                        {
                                            bfvm.ExecuteLookupValidationRule((Field.ValidationRule2 as ValidationRuleLookup));

                                            bfvm.LastValidatedAlternative = null;
                                        }
                                        else
                                        {
                                            bfvm.LastValidatedAlternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
                                        }

                                        //IsValidationValid = signalwerte sind nicht gut
                                    }
                                    else if (moveToNextField)
                                    {
                                        await bfvm.MoveToNextField();
                                    }
                                }
                                else
                                {
                                    validationResult = Field.ValidationRule2.Execute(bfvm.Document, Field.ExtractionResult, 0, progress, CancellationToken.None, SrcApplications.ValidationModule, docProcess);
                                    bfvm.RefreshAllFields();

                                    if ((validationResult.IsValidAll || Field.IsAlwaysValid) && moveToNextField)
                                    {
                                        await bfvm.MoveToNextField();
                                    }
                                }
                            }
                            else if (moveToNextField)
                            {
                                await bfvm.MoveToNextField();
                            }
                        }
                        else
                        {
                            // Same two-step lookup handling as for the second rule, here applied
                            // when the first multi-field rule fails.
                            if (Field.ValidationRule is ValidationRuleLookup && bfvm.LastValidatedAlternative == Field.ExtractionResult.Alternatives.FirstOrDefault())
                            {
                                bfvm.ExecuteLookupValidationRule((Field.ValidationRule as ValidationRuleLookup));
                                bfvm.LastValidatedAlternative = null;
                            }
                            else
                            {
                                bfvm.LastValidatedAlternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
                            }
                            //IsValidationValid = signalwerte sind nicht gut mehrere rules
                        }
                    }
                    else
                    {
                        // A single-field rule runs against this field's result only. A failure
                        // here just stops: no lookup and no move to the next field.
                        validationResult = Field.ValidationRule.Execute(bfvm.Document, Field.ExtractionResult, 0, progress, CancellationToken.None, SrcApplications.ValidationModule, docProcess);
                        bfvm.RefreshAllFields();

                        if (validationResult.IsValidAll || Field.IsAlwaysValid)
                        {
                            //IsValidationValid = signalwerte gut

                            if (Field.ValidationRule2 != null)
                            {
                                if (Field.ValidationRule2 is IValidationRuleMulti)
                                {
                                    validationResult = (Field.ValidationRule2 as IValidationRuleMulti).ExecuteMulti(bfvm.Document, bfvm.Document.ExtractionResults.Results, docProcess, 0, progress, CancellationToken.None, bfvm.Settings);
                                    bfvm.RefreshAllFields();

                                    if (!validationResult.IsValidAll && !Field.IsAlwaysValid)
                                    {
                                        if (Field.ValidationRule2 is ValidationRuleLookup && bfvm.LastValidatedAlternative == Field.ExtractionResult.Alternatives.FirstOrDefault())
                                        {
                                            bfvm.ExecuteLookupValidationRule(Field.ValidationRule2 as ValidationRuleLookup);
                                            bfvm.LastValidatedAlternative = null;
                                        }
                                        else
                                        {
                                            bfvm.LastValidatedAlternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
                                        }

                                        //IsValidationValid = signalwerte sind nicht gut
                                    }
                                    else if (moveToNextField)
                                    {
                                        await bfvm.MoveToNextField();
                                    }
                                }
                                else
                                {
                                    validationResult = Field.ValidationRule2.Execute(bfvm.Document, Field.ExtractionResult, 0, progress, CancellationToken.None, SrcApplications.ValidationModule, docProcess);
                                    bfvm.RefreshAllFields();

                                    if ((validationResult.IsValidAll || Field.IsAlwaysValid) && moveToNextField)
                                    {
                                        await bfvm.MoveToNextField();
                                    }
                                }
                            }
                            else if (moveToNextField)
                            {
                                await bfvm.MoveToNextField();
                            }
                        }
                        else
                        {
                            //IsValidationValid = signalwerte sind nicht gut
                        }
                    }
                }
                else
                {
                    // Without a rule, the rule verdict on the first alternative is reset to null
                    // and the stored IsValidationValid alone decides whether to move on. First()
                    // throws when there are no alternatives, and the catch below handles that.
                    Field.ExtractionResult.Alternatives.First().IsValidationRuleValid = null;
                    if (Field.ExtractionResult.IsValidationValid && moveToNextField)
                    {
                        await bfvm.MoveToNextField();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the formatter, a rule or MoveToNextField ends up here. The
                // user gets an error message, and every alternative is marked rule-invalid with
                // the exception text.
                Parent.BaseParent.SendError("Message_Error_FieldValidation", new string[] { DisplayName });

                foreach (IAlternative alternative in Field.ExtractionResult.Alternatives)
                {
                    alternative.IsValidationRuleValid = false;
                    alternative.ErrDescription = e.Message;
                }
            }

            // Clears refresh requests on all results once any result has one set. This also runs
            // after a caught exception, but not on the forced or ignored path, which returns
            // inside the try.
            if (Parent.Document != null)
            {
                if (Parent.Document.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
                {
                    Parent.Document.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }
            }

            return true;
        }
        /// <summary>
        /// Standard dispose pattern; the _isDisposed flag makes repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Dropping both references means most properties that dereference Field or Parent
                // throw afterwards. Name returns null, and UpdateFieldValue returns early.
                Parent = null;
                Field = null;
            }

            _isDisposed = true;
        }
    }
}
