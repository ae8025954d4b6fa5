namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for Extraction scripts.
/// </summary>
public abstract class ExtractionScriptBase : ScriptBase {
    #region Virtual methods

    /// <summary>
    /// Occurs when a document has been extracted.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    public virtual void Document_AfterExtract(SCDocument document) {}

    /// <summary>
    /// Occurs before a document is extracted.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    public virtual void Document_BeforeExtract(SCDocument document) {}

    /// <summary>
    /// Occurs when a batch (the process) has been loaded.
    /// </summary>
    /// <param name="batch">The batch (the process).</param>
    public virtual void Batch_Loaded(SCProcess batch) {}

    /// <summary>
    /// Occurs when a batch (the process) has been closed.
    /// </summary>
    /// <param name="batch">The batch (the process).</param>
    public virtual void Batch_Closed(SCProcess batch) {}

    /// <summary>
    /// Occurs when a field extraction has been performed. 
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="result">The field result.</param>
    public virtual void Field_AfterExtract(SCDocument document, SCExtractionResult result) {}

    #endregion
}
