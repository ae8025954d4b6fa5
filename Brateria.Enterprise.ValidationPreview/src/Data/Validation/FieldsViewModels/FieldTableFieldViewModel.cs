/*
 * Represents one cell of a validation table by wrapping a single Alternative, which is one row's
 * value of one column field. Value, validity, modified flag and error text are read and written
 * straight on that alternative, so the cell and the field's extraction result share one state.
 * Region edits (a value plus page coordinates) replace the alternative's value and OCR geometry,
 * then ask for a redraw. ValidateField runs the formatter, then the first and second validation
 * rules on this cell. It then either reopens a lookup for this row or lets the owning
 * FieldsViewModel move to the next field.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Structures;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels
{
    /// <summary>
    /// Cell view model whose base gets no parent; every redraw, navigation and lookup call is
    /// reached through ParentRow.ParentTable.Parent instead.
    /// </summary>
    public class FieldTableFieldViewModel : FieldBaseViewModel
    {
        /// <summary>
        /// alt must be one of field's extraction-result alternatives. Row i of a table is paired
        /// with Alternatives[i], so the row's position in its table addresses this alternative in
        /// rules and lookups.
        /// </summary>
        public FieldTableFieldViewModel(ValidationField field, Alternative alt, FieldTableRowViewModel parent) : base(field, null)
        {
            Alternative = alt;
            ParentRow = parent;
        }
        public FieldTableRowViewModel ParentRow { get; set; }
        public Alternative Alternative { get; set; }

        /// <summary>
        /// Setting the value marks the cell modified, which makes ValidateField run the rules
        /// again.
        /// </summary>
        public override string Value
        {
            get
            {
                return Alternative.Value;
            }
            set
            {
                Alternative.Value = value;
                IsModified = true;
            }
        }

        /// <summary>
        /// Builds a one-word OCR line from the given box and page, stores it with the value and
        /// media index, and sets confidence to 100. Nothing happens when Field is null.
        /// </summary>
        public override void UpdateFieldValue(string value, double x1, double y1, double width, double height, int pageIndex, int mediaIndex)
        {
            if (Field != null)
            {
                IsModified = true;
                OcrWord word = new OcrWord() { Height = height, Left = x1, Top = y1, Text = value, Width = width, PageIndex = pageIndex };
                OcrLine line = new OcrLine();
                line.Words.Add(word);

                Alternative.MediaIndex = mediaIndex;
                Alternative.Line = line;
                Alternative.Value = value;
                Alternative.Confidence = 100;
                // The redraw request walks up through row, table and fields view model, because
                // this cell's own base parent is null.
                ParentRow.ParentTable.Parent.BaseParent.StateHasChanged.Invoke(ViewRegions.Fields);
            }
        }

        internal override void ValidateField(IDocumentProcess docProcess, bool moveToNextField = true)
        {
            // Navigation, refresh and lookup calls below all go through this owning
            // FieldsViewModel.
            FieldsViewModel parent = ParentRow.ParentTable.Parent as FieldsViewModel;
            try
            {
                // An unchanged cell that is already valid returns at once, without running rules
                // and without moving the cursor.
                if (!IsModified && IsValid)
                    return;
                // Cleared before the rules run; an invalid cell still revalidates next time,
                // because the early return above also requires IsValid.
                IsModified = false;
                Progress<ProgressMessage> progressMessage = new Progress<ProgressMessage>();
                // Same number as this alternative's index in every column's Alternatives list,
                // because GenerateTable pairs row i with Alternatives[i]. Multi-row rules and
                // lookups use it to target this row.
                int rowIndex = ParentRow.ParentTable.Rows.IndexOf(ParentRow);
                // Set before the forced check, so forced and ignored cells are confirmed as well.
                Alternative.IsValidationConfirmed = true;
                Alternative.Value = Value;

                // If field is in forced mode - don't validate it by formatter and validation rule.
                if (IsForced || Field.ExtractionResult.IsValidationFieldIgnored)
                {
                    if (moveToNextField)
                        parent.MoveToNextField();
                    return;
                }
                // The formatter works on a temporary result whose only alternative is this cell,
                // so it formats just this row's value in place, at index 0.
                if (Field.Formatter != null)
                {
                    ExtractionResult eresult = new ExtractionResult();
                    eresult.Alternatives = new List<IAlternative>() { Alternative };
                    Field.Formatter.Execute(null, eresult, 0, progressMessage, CancellationToken.None, SrcApplications.ValidationModule);
                }


                // A multi-row rule gets all document results plus the row index; a single rule
                // gets the one-alternative result. The second rule runs only after the first
                // passes or the field is always valid. The cursor moves on only when the last rule
                // run passes.
                if (Field.ValidationRule != null)
                {
                    ExtractionResult eresult = new ExtractionResult();
                    eresult.Alternatives = new List<IAlternative>() { Alternative };

                    IValidationRuleResult result = null;
                    if (Field.ValidationRule is IValidationRuleMulti)
                    {
                        result = (Field.ValidationRule as IValidationRuleMulti).ExecuteMulti(parent.Document, parent.Document.ExtractionResults.Results, docProcess, 0, progressMessage, CancellationToken.None, parent.Settings, rowIndex);
                        parent.RefreshAllFields();

                        // Execute lookup validation rule - only valid values are shown
                        if (!result.IsValidAll && !Field.IsAlwaysValid)
                        {
                            // Check if current alternative is the same as last validated alternative. If yes - execute lookup rule
                            if (Field.ValidationRule is ValidationRuleLookup && parent.LastValidatedAlternative == Alternative)
                            {
                                // Execute lookup list again - with filtered values with current index
                                parent.ExecuteLookupValidationRule(Field.ValidationRule as ValidationRuleLookup, rowIndex);
                                // Clearing the record makes the next failure record again instead
                                // of reopening. E.g. with three failed confirmations in a row, the
                                // first records the alternative, the second opens the dialog and
                                // clears it, and the third records it again.
                                parent.LastValidatedAlternative = null;
                            }
                            else
                                parent.LastValidatedAlternative = Alternative;
                        }
                        else
                        {
                            // Reached when the first rule passed or the field is marked always
                            // valid.
                            if (Field.ValidationRule2 != null)
                            {
                                if (Field.ValidationRule2 is IValidationRuleMulti)
                                {
                                    result = (Field.ValidationRule2 as IValidationRuleMulti).ExecuteMulti(null, parent.Document.ExtractionResults.Results, docProcess, 0, progressMessage, CancellationToken.None, parent.Settings, rowIndex);
                                    parent.RefreshAllFields();

                                    if (!result.IsValidAll && !Field.IsAlwaysValid)
                                    {
                                        // Check if current alternative is the same as last validated alternative. If yes - execute lookup rule
                                        if (Field.ValidationRule2 is ValidationRuleLookup && parent.LastValidatedAlternative == Alternative)
                                        {
                                            // Execute lookup list again - with filtered values with current index
                                            parent.ExecuteLookupValidationRule(Field.ValidationRule2 as ValidationRuleLookup, rowIndex);
                                            parent.LastValidatedAlternative = null;
                                        }
                                        else
                                            parent.LastValidatedAlternative = Alternative;
                                    }
                                    else
                                    {
                                        // Move to next invalid field
                                        if (moveToNextField)
                                            parent.MoveToNextField();
                                    }
                                }
                                else
                                {
                                    // A failing single-value second rule opens no lookup; the
                                    // cursor simply stays on this cell.
                                    result = Field.ValidationRule2.Execute(parent.Document, eresult, 0, progressMessage, CancellationToken.None, SrcApplications.ValidationModule, docProcess, null);
                                    parent.RefreshAllFields();
                                    if (result.IsValidAll || Field.IsAlwaysValid)
                                    {
                                        // Move to next invalid field
                                        if (moveToNextField)
                                            parent.MoveToNextField();
                                    }
                                }
                            }
                            else
                            {
                                // Move to next invalid field
                                if (moveToNextField)
                                    parent.MoveToNextField();
                            }
                        }
                    }
                    else
                    {
                        // Single-value first rule: on failure nothing more runs and the cursor
                        // stays, with none of the lookup-reopen step used for multi-row rules.
                        var result2 = Field.ValidationRule.Execute(parent.Document, eresult, 0, progressMessage, CancellationToken.None, SrcApplications.ValidationModule, docProcess, null);
                        parent.RefreshAllFields();

                        if (result2.IsValidAll || Field.IsAlwaysValid)
                        {
                            if (Field.ValidationRule2 != null)
                            {
                                if (Field.ValidationRule2 is IValidationRuleMulti)
                                {
                                    result = (Field.ValidationRule2 as IValidationRuleMulti).ExecuteMulti(null, parent.Document.ExtractionResults.Results, docProcess, 0, progressMessage, CancellationToken.None, parent.Settings, rowIndex);
                                    parent.RefreshAllFields();

                                    if (!result.IsValidAll && !Field.IsAlwaysValid)
                                    {
                                        // Check if current alternative is the same as last validated alternative. If yes - execute lookup rule
                                        if (Field.ValidationRule2 is ValidationRuleLookup && parent.LastValidatedAlternative == Alternative)
                                        {
                                            // Execute lookup list again - with filtered values with current index
                                            parent.ExecuteLookupValidationRule(Field.ValidationRule2 as ValidationRuleLookup, rowIndex);
                                            parent.LastValidatedAlternative = null;
                                        }
                                        else
                                            parent.LastValidatedAlternative = Alternative;
                                    }
                                    else
                                    {
                                        // Move to next invalid field
                                        if (moveToNextField)
                                            parent.MoveToNextField();
                                    }
                                }
                                else
                                {
                                    result2 = Field.ValidationRule2.Execute(parent.Document, eresult, 0, progressMessage, CancellationToken.None, SrcApplications.ValidationModule, docProcess, null);
                                    parent.RefreshAllFields();
                                    if (result2.IsValidAll || Field.IsAlwaysValid)
                                    {
                                        // Move to next invalid field
                                        if (moveToNextField)
                                            parent.MoveToNextField();
                                    }
                                }
                            }
                            else
                            {
                                // Move to next invalid field
                                if (moveToNextField)
                                    parent.MoveToNextField();
                            }
                        }

                    }
                }
                else
                {
                    // With no validation rule the rule result is reset to unknown. The cursor
                    // moves on only if the alternative's overall validity holds.
                    Alternative.IsValidationRuleValid = null;
                    if (Alternative.IsValidationValid && moveToNextField)
                        parent.MoveToNextField();
                }
            }
            catch (Exception e)
            {
                // Any exception from the formatter or a rule reports a translated error naming
                // this field. It also marks the cell's rule result invalid, with the exception
                // message as its error text; the cursor does not move.
                ParentRow.ParentTable.Parent.BaseParent.SendError("Message_Error_FieldValidation", new string[] { DisplayName }, "");
                Alternative.IsValidationRuleValid = false;
                Alternative.ErrDescription = e.Message;
            }
            // Reached only when validation did not return early (unchanged-valid, forced and
            // ignored cells skip it). Clears every result's refresh-required flag once any one is
            // set.
            if (parent.Document != null)
            {
                if (parent.Document.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
                {
                    parent.Document.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }
            }
        }

        /// <summary>
        /// Error text, validity and the modified flag below come from this row's alternative, not
        /// from the field's extraction result as a whole.
        /// </summary>
        public override string ErrDescription
        {
            get
            {
                return Alternative.ErrDescription;
            }
        }

        public override bool IsValid
        {
            get
            {
                return Alternative.IsValidationValid;
            }
        }

        public override bool IsModified
        {
            get
            {
                return Alternative.IsValidationModified;
            }
            set
            {
                Alternative.IsValidationModified = value;
            }
        }
    }
}
