using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for Zone selection scripts.
/// </summary>
public abstract class ZoneSelectionScriptBase : ScriptBase {
    #region Virtual methods

	/// <summary>
	/// Occurs when an action button has been clicked.
	/// </summary>
	/// <param name="batch">The batch.</param>
	/// <param name="document">Thedocument.</param>
	/// <param name="mediumIndex">The index of the current medium.</param>
	/// <param name="pageIndex">The index of the current page in the medium.</param>
	/// <param name="buttonName">The name of the action button.</param>
	public virtual void ActionButton_Clicked(SCProcess batch, SCDocument document, int mediumIndex, int pageIndex, string buttonName) {}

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
    /// Occurs when a batch (the process) has been loaded.
    /// </summary>
    /// <param name="batch">The batch (the process).</param>
    public virtual void Batch_Loaded(SCProcess batch) { }
    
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
    public virtual void Field_AfterAssigned(SCDocument document,List<SCAlternative> assignedAlternatives, SCExtractionResult result) { }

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
    
    /// <summary>
    /// Occurs when a heading field has been manually added.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="field">The field.</param>
    /// <param name="alternative">The inserted alternative.</param>
    public virtual void Field_AfterAdded(SCDocument document, SCExtractionResult field, SCAlternative alternative) { }    
    
    #endregion
}
