using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for Validation scripts.
/// </summary>
public abstract class ValidationScriptBase : ScriptBase {
    #region Virtual methods

    /// <summary>
    /// Occurs when an action button has been clicked.
    /// </summary>
    /// <param name="batch">The batch.</param>
    /// <param name="document">Thedocument.</param>
    /// <param name="buttonName">The name of the action button.</param>
    public virtual void ActionButton_Clicked(SCProcess batch, SCDocument document, string buttonName) {}

    /// <summary>
    /// Occurs when a combobox needs a list of values.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="comboboxName">The name of the combobox.</param>
    /// <param name="comboboxItems">The values that has to rendered in the combobox.</param>
    public virtual void ComboBox_BeforeDropDown(SCDocument document, string comboboxName, List<SCValidationListItem> comboboxItems) {}

    /// <summary>
    /// Occurs when a button has been clicked.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="buttonName">The name of the button.</param>
    public virtual void Button_Clicked(SCDocument document, string buttonName) {}

    /// <summary>
    /// Occurs when a document has been loaded.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    public virtual void Document_Loaded(SCDocument document) {}

    /// <summary>
    /// Occurs when a document has been validated.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <returns>TRUE if form should be closed (job completed), FALSE to remain open with the document.</returns>
    public virtual bool Document_Validated(SCDocument document) { return false; }

    /// <summary>
    /// Occurs when a field has been changed.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="field">The field.</param>
    public virtual void Field_AfterChanged(SCDocument document, SCExtractionResult field) { }

    /// <summary>
    /// Occurs when a field in a table has been changed.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="field">The table field.</param>
    /// <param name="rowIndex">The row index.</param>
    public virtual void TableCell_AfterChanged(SCDocument document, SCExtractionResult field, int rowIndex) {}

    /// <summary>
    /// Occurs when a lookup dialog has been closed.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="dialogName">The name of the dialog.</param>
    /// <param name="result">The result.</param>
    public virtual void LookupDialog_Closed(SCDocument document, string dialogName, SCLookupResult result) {}
    
    /// <summary>
    /// Occurs when a batch (the process) has been loaded.
    /// </summary>
    /// <param name="batch">The batch (the process).</param>
    public virtual void Batch_Loaded(SCProcess batch) { }

    /// <summary>
    /// Occurs before a document is reclassified (set document as local variable...)
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="newType">The new type.</param>        
    public virtual void Document_BeforeReclassified(SCDocument document, string newType, ref bool cancel) { }

    /// <summary>
    /// Occurs after a document is reclassified (set document as local variable...)
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="oldType">The old type.</param>    
    public virtual void Document_AfterReclassified(SCDocument document, string oldType) { }

    /// <summary>
    /// Occurs after document was split. Takes an array of new documents (collection of SCDocument),
    /// the old document and a bool indicating if it was cleared.
    /// </summary>    
    public virtual void Document_AfterSplit(SCDocument newDocument, SCDocument oldDocument, bool isClear) { }

    /// <summary>
    /// Occurs when a batch (the process) has been closed.
    /// </summary>
    /// <param name="batch">The batch (the process).</param>
    /// <param name="state">The state in which batch is being closed.</param>
    public virtual void Batch_Closed(SCProcess batch, SCProcessStates state) { }

    /// <summary>
    /// Occurs when a heading field has been manually assigned.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="assignedAlternatives">The assigned alternatives.</param>
    /// <param name="result">The field result.</param>
    public virtual void Field_AfterAssigned(SCDocument document, List<SCAlternative> assignedAlternatives, SCExtractionResult result) { }

    /// <summary>
    /// Occurs when a heading field has been manually added.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="addedAlternatives">The inserted alternatives.</param>
    /// <param name="result">The field result.</param>
    public virtual void Field_AfterExtrapolate(SCDocument document, List<SCAlternative> addedAlternatives, SCExtractionResult result) { }

    /// <summary>
    /// Occurs when a heading field has been removed.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="removedAlternatives">The removed alternatives.</param>
    /// <param name="result">The field result.</param>
    public virtual void Fields_AfterDeleted(SCDocument document, List<SCAlternative> removedAlternatives, SCExtractionResult result) { }

    /// <summary>
    /// Occurs when a heading field has been confirmed.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="confirmedAlternatives">The confirmed alternatives.</param>
    /// <param name="result">The field result.</param>
    public virtual void Fields_AfterConfirmed(SCDocument document, List<SCAlternative> confirmedAlternatives, SCExtractionResult result) { }

    /// <summary>
    /// Occurs before a heading field is merged.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="alternativesToMerge">The merged alternatives.</param>
    public virtual void Fields_BeforeMerge(SCDocument document, List<KeyValuePair<SCAlternative, string>> alternativesToMerge) { }

    /// <summary>
    /// Occurs when a field in a table has been merged.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="mergedAlternatives">The merged alternatives.</param>
    /// <param name="mergeResult">The result of the merge.</param>
    public virtual void Fields_AfterMerge(SCDocument document, List<SCAlternative> mergedAlternatives, SCAlternative mergeResult) { }

    #endregion
}
