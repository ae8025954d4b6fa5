/*
 * Wraps one ValidationField for the validation screen. It turns the field's extraction result into
 * display state (selection styling, border, training-indicator colour and tooltip), reads and
 * writes the field's value, and runs the field's formatter and validation rules. All persistent
 * state lives on Field.ExtractionResult and its Alternatives list. Parent supplies the document,
 * the sibling fields and navigation, and Parent.BaseParent supplies translations, user messages
 * and re-rendering. Editing the value marks the field modified, which ValidateField checks before
 * running the formatter and up to two rules and then moving focus on success; the training methods
 * toggle ExtractionResult.TrainingState.
 */
using System;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels
{
   /// <summary>
   /// Abstract base for field view-models; derived types such as the checkbox variant override the
   /// virtual members. Both of its references are dropped by Dispose.
   /// </summary>
   public abstract class FieldBaseViewModel : IDisposable
   {
      #region Private variables

      /// <summary>
      /// Backing store for IsSelection; its setter also rewrites Class, so the two stay in step.
      /// </summary>
      private bool _isSelection;

      /// <summary>
      /// Optional label override; when it is null or empty, DisplayName falls back to Field.Name.
      /// </summary>
      private string _displayName;

      private bool _isDisposed;

      #endregion

      #region Internal variables

      protected internal bool DisableFieldChangedEvent
      {
         get;
         set;
      }

      #endregion

      #region Constructor

      /// <summary>
      /// Only stores the two references, with no null checks; every other member reads through
      /// them.
      /// </summary>
      public FieldBaseViewModel(ValidationField field, BaseFieldsViewModel parent)
      {
         Field = field;
         Parent = parent;
      }

      #endregion

      #region Properties

      public ValidationField Field
      {
         get;
         set;
      }

      public BaseFieldsViewModel Parent
      {
         get;
         set;
      }

      public int TabIndex
      {
         get; set;
      }

      /// <summary>
      /// BorderBrush and BorderThickness are computed from this flag on each read, so setting it
      /// here is enough to restyle the field.
      /// </summary>
      public bool IsSelection
      {
         get
         {
            return _isSelection;
         }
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

      public virtual string Class
      {
         get; set;
      }

      public string Name
      {
         get
         {
            // Uses the null-conditional operator, so Name yields null once Dispose has cleared
            // Field.
            return Field?.Name;
         }
      }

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
      /// The first four TrainingState values each map straight to a colour. Any other state falls
      /// through to whether the first alternative has an OCR line: with no alternatives or no line
      /// the result is light gray, otherwise black.
      /// </summary>
      public string TrainingIndicatorColor
      {
         get
         {
            if (Field.ExtractionResult.TrainingState == TrainingStates.HasBeenTrained)
            {
               return "#39DA8A";
            }

            if (Field.ExtractionResult.TrainingState == TrainingStates.AwaitingTraining)
            {
               return "#FF5B5C";
            }

            if (Field.ExtractionResult.TrainingState == TrainingStates.NeverExtract)
            {
               return "#FDAC41";
            }

            if (Field.ExtractionResult.TrainingState == TrainingStates.CanBeTrained)
            {
               return "#5A8DEE";
            }

            // FirstOrDefault together with ?. treats an empty Alternatives list the same as an
            // alternative without a line.
            var alternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
            if (alternative?.Line == null)
            {
               return "#B3C0CE4D"; //light gray
            }

            return "black"; //black
         }
      }

      /// <summary>
      /// Mirrors TrainingIndicatorColor case for case, so each colour has a matching tooltip,
      /// resolved through Parent.BaseParent.GetTranslation.
      /// </summary>
      public string TrainingIndicatorToolTip
      {
         get
         {
            if (Field.ExtractionResult.TrainingState == TrainingStates.HasBeenTrained)
            {
               return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWasTrained_ToolTip");
            }

            if (Field.ExtractionResult.TrainingState == TrainingStates.AwaitingTraining)
            {
               return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWillBeRemoved_ToolTip");
            }

            if (Field.ExtractionResult.TrainingState == TrainingStates.NeverExtract)
            {
               return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWillNeverBeExtracted_ToolTip");
            }

            if (Field.ExtractionResult.TrainingState == TrainingStates.CanBeTrained)
            {
               return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldWillBeTrained_ToolTip");
            }

            var alternative = Field.ExtractionResult.Alternatives.FirstOrDefault();

            if (alternative?.Line == null)
            {
               return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldHasNoLinkedZone_ToolTip");
            }

            return Parent.BaseParent.GetTranslation("TrainingIndicator_FieldCanBeTrained_ToolTip");
         }
      }

      /// <summary>
      /// Finds the trainable locator the same way UpdateFieldValue does. For a ComboLocator, the
      /// first combo item whose locator is ITrainable replaces any result of the direct cast.
      /// Training must also be activated and the field must not be read-only.
      /// </summary>
      public bool IsTrainable
      {
         get
         {
            var locator = Field.ExtractionResult.ExtractionField.Locator;
            ITrainable trainable = locator as ITrainable;

            if (locator is ComboLocator combo)
            {
               trainable = combo.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
            }

            if (trainable != null && trainable.TrainingActivated && Field.IsReadOnly == false)
            {
               return true;
            }

            return false;
         }
      }

      /// <summary>
      /// An unselected field gets 2, a selected one 3.
      /// </summary>
      public int BorderThickness
      {
         get
         {
            if (IsSelection == false)
            {
               return 2;
            }

            return 3;
         }
      }

      /// <summary>
      /// Read-only when the field itself is, or when validation ignores this field.
      /// </summary>
      public virtual bool IsReadOnly
      {
         get
         {
            return Field.IsReadOnly || Field.ExtractionResult.IsValidationFieldIgnored;
         }
      }

      public virtual string Value
      {
         get
         {
            // Joins the values of every alternative with "|", so alternatives "12" and "34" read
            // as "12|34", while a single alternative reads unchanged.
            return string.Join("|", Field.ExtractionResult.Alternatives.Select(p => p.Value));
         }
         set
         {
            // Ignores null. It compares against ExtractionResult.Value rather than the joined
            // getter, so re-entering the stored value does nothing.
            if (value != null && (value.Equals(Field.ExtractionResult.Value) == false))
            {
               Field.ExtractionResult.Value = value;
               // First() needs at least one alternative to exist.
               Field.ExtractionResult.Alternatives.First().DisplayValue = value;

               if (string.IsNullOrWhiteSpace(value))
               {
                  // A blank value unlinks the OCR zone, so the indicator later reports no linked
                  // zone.
                  Field.ExtractionResult.Alternatives.First().Line = null; 
               }

               IsModified = true;
               // Any real edit puts TrainingState back to Extracted, which clears states such as
               // CanBeTrained.
               Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
            }
         }
      }

      public virtual string ErrDescription
      {
         get
         {
            // Error text is shown only for a field that is invalid, modified or forced; otherwise
            // the result is an empty string.
            if (IsValid == false || IsModified || IsForced)
            {
               return Field.ExtractionResult.ErrDescription;
            }

            return "";
         }
      }

      public virtual bool IsValid
      {
         get
         {
            // Ignored and read-only fields always count as valid.
            return Field.ExtractionResult.IsValidationValid || Field.ExtractionResult.IsValidationFieldIgnored || Field.IsReadOnly;
         }
      }

      public virtual bool IsModified
      {
         get
         {
            // Read-only fields never report as modified, whatever the stored flag says.
            return Field.ExtractionResult.IsValidationModified && Field.IsReadOnly == false;
         }
         set
         {
            // Writing true to a read-only field stores false.
            Field.ExtractionResult.IsValidationModified = (Field.IsReadOnly == false) && value;
         }
      }

      public virtual bool IsConfirmed
      {
         get
         {
            return Field.ExtractionResult.IsValidationConfirmed || Field.IsReadOnly;
         }
      }

      public virtual bool IsForced
      {
         get
         {
            return Field.ExtractionResult.IsValidationForced;
         }
         set
         {
            Field.ExtractionResult.IsValidationForced = value;
         }
      }
      #endregion

      #region public functions

      /// <summary>
      /// Cycles the training state. CanBeTrained goes back to Extracted. Otherwise a first
      /// alternative with an OCR line makes the field CanBeTrained, and anything else becomes
      /// Extracted. Each branch sends exactly one message that names the field.
      /// </summary>
      internal void UpdateTrainingIndicator()
      {
         if (Field.ExtractionResult.TrainingState == TrainingStates.CanBeTrained)
         {
            Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
            Parent.BaseParent.SendMessage("Message_FieldNotEnabledForTraining", new string[] {Name});
            return;
         }

         if (Field.ExtractionResult.Alternatives.Any() && Field.ExtractionResult.Alternatives.First().Line != null)
         {
            Field.ExtractionResult.TrainingState = TrainingStates.CanBeTrained;
            Parent.BaseParent.SendMessage("Message_FieldNowEnabledForTraining", new string[] {Name});
            return;
         }

         Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
         Parent.BaseParent.SendMessage("Message_FieldNotLinkedNoTraining", new string[] { Name });
      }

      /// <summary>
      /// Replaces all alternatives with a single one made of one OCR word at the given page box,
      /// for example a region picked on the page. It then marks the field trainable if a trainable
      /// locator exists and re-renders the fields region.
      /// </summary>
      public virtual void UpdateFieldValue(string value, double x1, double y1, double width, double height, int pageIndex, int mediaIndex)
      {
         // Returns without doing anything once Dispose has cleared Field.
         if (Field == null)
         {
            return;
         }

         // Marking the field modified makes the next ValidateField call run the rules instead of
         // returning early.
         IsModified = true;

         var w1 = new OcrWord() {PageIndex = pageIndex, Height = height, Left = x1, Top = y1, Text = value, Width = width};

         var line = new OcrLine();
         line.Words.Add(w1);

         var alternative = new Alternative() {MediaIndex = mediaIndex, Line = line, Value = value, IsValidationModified = true};

         // Inherits from the result before the old alternatives are cleared; the new alternative
         // is then the only entry.
         alternative.InheritPropertiesFromResult(Field.ExtractionResult);
         Field.ExtractionResult.Alternatives.Clear();
         Field.ExtractionResult.Alternatives.Add(alternative);

         var locator = Field.ExtractionResult.ExtractionField.Locator;
         ITrainable trainable = locator as ITrainable;

         // Same locator lookup as IsTrainable, but without the TrainingActivated and read-only
         // checks, so any trainable locator sets CanBeTrained.
         if (locator is ComboLocator combo)
         {
            trainable = combo.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
         }

         if (trainable != null)
         {
            Field.ExtractionResult.TrainingState = TrainingStates.CanBeTrained;
         }

         Parent.BaseParent.StateHasChanged(ViewRegions.Fields);
      }

      /// <summary>
      /// A toggle: AwaitingTraining returns to Extracted, and any other state becomes
      /// AwaitingTraining.
      /// </summary>
      protected void Untrain()
      {
         if (Field.ExtractionResult.TrainingState == TrainingStates.AwaitingTraining)
         {
            Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
            Parent.BaseParent.SendMessage("Message_FieldNotRemovedFromTraining", new string[] {DisplayName});
            return; 
         }

         Field.ExtractionResult.TrainingState = TrainingStates.AwaitingTraining;
         Parent.BaseParent.SendMessage("Message_FieldRemovedForTraining", new string[] {DisplayName});
      }

      /// <summary>
      /// A toggle like Untrain, but between NeverExtract and Extracted.
      /// </summary>
      protected void PreventExtraction()
      {
         if (Field.ExtractionResult.TrainingState == TrainingStates.NeverExtract)
         {
            Field.ExtractionResult.TrainingState = TrainingStates.Extracted;
            Parent.BaseParent.SendMessage("Message_FieldNotRemovedForExtraction", new string[] { DisplayName });
            return;
         }

         Field.ExtractionResult.TrainingState = TrainingStates.NeverExtract;
         Parent.BaseParent.SendMessage("Message_FieldNeverUsedForExtraction", new string[] { Name });

      }
      
      private void UpdateLinkedFieldsForced(bool isForced)
      {
         var content = Parent;

         if (Field.ValidationRule is IValidationRuleMulti)
         {
            content.Fields.Where(p => p.Field?.ValidationRule == Field.ValidationRule || p.Field?.ValidationRule2 == Field.ValidationRule).ToList().ForEach(p =>
            {
               p.IsForced = true;
            });
         }

         if (Field.ValidationRule2 is IValidationRuleMulti)
         {
            content.Fields.Where(p => p.Field?.ValidationRule == Field.ValidationRule2 || p.Field?.ValidationRule2 == Field.ValidationRule2).ToList().ForEach(p =>
            {
               p.IsForced = true;
            });
         }
      }

      /// <summary>
      /// Confirms the field, stores the joined value, runs the formatter, then ValidationRule, then
      /// ValidationRule2 only if the first rule passed or the field is IsAlwaysValid. Focus moves
      /// on only when the last rule that ran passes and moveToNextField is true. Multi-field rules
      /// run over all of the document's results. Any exception is reported and marks every
      /// alternative invalid.
      /// </summary>
      internal virtual void ValidateField(IDocumentProcess docProcess, bool moveToNextField = true)
      {
         try
         {
            // An untouched field that is already valid returns here without moving focus.
            if (IsModified == false && IsValid)
            {
               return;
            }
            System.Console.WriteLine("validation field:" + Name);
            // The flag is cleared before the rules run, so it stays cleared even when a rule
            // throws.
            IsModified = false;

            Progress<ProgressMessage> progress = new Progress<ProgressMessage>();

            var content = Parent;

            Field.ExtractionResult.IsValidationConfirmed = true;
            // Because Value joins the alternatives, a field with several alternatives stores "a|b"
            // as its result value.
            Field.ExtractionResult.Value = Value;

            // Forced or ignored fields are confirmed without running the formatter or any rule.
            if (IsForced || Field.ExtractionResult.IsValidationFieldIgnored)
            {
               if (moveToNextField)
               {
                  content.MoveToNextField();
               }

               return;
            }

            // The formatter runs before the rules, so the rules check the formatted result. The
            // token passed here can never be cancelled.
            Field.Formatter?.Execute(null, Field.ExtractionResult, 0, progress, new System.Threading.CancellationToken(false),SrcApplications.ValidationModule);

            if (Field.ValidationRule != null)
            {
               IValidationRuleResult validationRuleResult = null;

               // A multi-field rule gets every result in the document, and RefreshAllFields
               // follows so that the sibling fields redisplay their state.
               if (Field.ValidationRule is IValidationRuleMulti multi)
               {
                  validationRuleResult = multi.ExecuteMulti(content.Document,
                     content.Document.ExtractionResults.Results, docProcess, 0, progress,
                     new System.Threading.CancellationToken(false), content.Settings, 0);

                  content.RefreshAllFields();

                  // A failure remembers the first alternative. If a lookup rule fails again on
                  // that same alternative object, the lookup runs and the memory is cleared.
                  // UpdateFieldValue creates a new alternative object, which resets this count.
                  if (validationRuleResult.IsValidAll == false && Field.IsAlwaysValid == false)
                  {
                     if (Field.ValidationRule is ValidationRuleLookup lookup && content.LastValidatedAlternative == Field.ExtractionResult.Alternatives.FirstOrDefault())
                     {
                        content.ExecuteLookupValidationRule(lookup, 0);
                        content.LastValidatedAlternative = null;
                     }
                     else
                     {
                        content.LastValidatedAlternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
                     }
                  }
                  else if (Field.ValidationRule2 != null)
                  {
                     // The second rule is reached only after the first multi-field rule passed or
                     // the field is IsAlwaysValid. It follows the same multi-field or single-field
                     // split.
                     if (Field.ValidationRule2 is IValidationRuleMulti multi2)
                     {
                        validationRuleResult = multi2.ExecuteMulti(content.Document,
                           content.Document.ExtractionResults.Results, docProcess, 0,
                           progress, new System.Threading.CancellationToken(false), content.Settings, 0);

                        content.RefreshAllFields();

                        if (validationRuleResult.IsValidAll == false && Field.IsAlwaysValid == false)
                        {
                           if (Field.ValidationRule2 is ValidationRuleLookup lookup && content.LastValidatedAlternative == Field.ExtractionResult.Alternatives.FirstOrDefault())
                           {
                              content.ExecuteLookupValidationRule(lookup,0);
                              content.LastValidatedAlternative = null;
                           }
                           else
                           {
                              content.LastValidatedAlternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
                           }
                        }
                        else if (moveToNextField)
                        {
                           content.MoveToNextField();
                        }
                     }
                     else
                     {
                        // If a single-field second rule fails, focus stays and
                        // LastValidatedAlternative is left unchanged.
                        validationRuleResult = Field.ValidationRule2.Execute(content.Document, Field.ExtractionResult, 0, progress, new System.Threading.CancellationToken(false), SrcApplications.ValidationModule, docProcess);
                        content.RefreshAllFields();

                        if (validationRuleResult.IsValidAll || Field.IsAlwaysValid)
                        {
                           if (moveToNextField)
                           {
                              content.MoveToNextField();
                           }
                        }
                     }
                  }
                  else if (moveToNextField)
                  {
                     content.MoveToNextField();
                  }
               }
               else
               {
                  // A single-field first rule validates only this field's result; on failure focus
                  // stays and the second rule is skipped.
                  validationRuleResult = Field.ValidationRule.Execute(content.Document, Field.ExtractionResult, 0, progress, new System.Threading.CancellationToken(false), SrcApplications.ValidationModule, docProcess);
                  content.RefreshAllFields();

                  if (validationRuleResult.IsValidAll || Field.IsAlwaysValid)
                  {
                     if (Field.ValidationRule2 != null)
                     {
                        if (Field.ValidationRule2 is IValidationRuleMulti multi2)
                        {
                           validationRuleResult = multi2.ExecuteMulti(content.Document,
                              content.Document.ExtractionResults.Results, docProcess, 0, progress,
                              new System.Threading.CancellationToken(false), content.Settings, 0);

                           content.RefreshAllFields();

                           if (validationRuleResult.IsValidAll == false && Field.IsAlwaysValid == false)
                           {
                              if (Field.ValidationRule2 is ValidationRuleLookup lookup && content.LastValidatedAlternative == Field.ExtractionResult.Alternatives.FirstOrDefault())
                              {
                                 content.ExecuteLookupValidationRule(lookup, 0);
                                 content.LastValidatedAlternative = null;
                              }
                              else
                              {
                                 content.LastValidatedAlternative = Field.ExtractionResult.Alternatives.FirstOrDefault();
                              }
                           }
                           else if (moveToNextField)
                           {
                              content.MoveToNextField();
                           }
                        }
                        else
                        {
                           validationRuleResult = Field.ValidationRule2.Execute(content.Document, Field.ExtractionResult, 0, progress, new System.Threading.CancellationToken(false), SrcApplications.ValidationModule, docProcess);
                           content.RefreshAllFields();

                           if (validationRuleResult.IsValidAll || Field.IsAlwaysValid)
                           {
                              if (moveToNextField)
                              {
                                 content.MoveToNextField();
                              }
                           }
                        }
                     }
                     else if (moveToNextField)
                     {
                        content.MoveToNextField();
                     }
                  }
               }
            }
            else
            {
               // With no rule, the rule outcome on the first alternative is reset to null, and
               // focus moves only if the result is already valid.
               Field.ExtractionResult.Alternatives.First().IsValidationRuleValid = null;

               if (Field.ExtractionResult.IsValidationValid && moveToNextField)
               {
                  content.MoveToNextField();
               }
            }
         }
         catch (Exception e)
         {
            // The error message uses DisplayName. Every alternative is then marked invalid and
            // carries the exception text.
            Parent.BaseParent.SendError("Message_Error_FieldValidation", new string[] { DisplayName });

            foreach (var alternative in Field.ExtractionResult.Alternatives)
            {
               alternative.IsValidationRuleValid = false;
               alternative.ErrDescription = e.Message;
            }
         }

         // Runs after both success and failure. Once any result asks for a field refresh, all
         // refresh flags are cleared together.
         if (Parent.Document != null)
         {
            if (Parent.Document.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
            {
               Parent.Document.ExtractionResults.Results.ForEach(p=> p.IsValidationFieldRefreshRequired = false);
            }
         }
      }

      #endregion

      #region IDisposable

      /// <summary>
      /// The standard dispose pattern; no finalizer is declared, so SuppressFinalize has nothing to
      /// skip.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
      /// <summary>
      /// Repeated calls do nothing. Dropping Field leaves only Name and UpdateFieldValue guarding
      /// against null.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (_isDisposed)
         {
            return;
         }

         if (disposing)
         {
            Parent = null;
            Field = null;
         }

         _isDisposed = true;
      }

      #endregion
   }
}
