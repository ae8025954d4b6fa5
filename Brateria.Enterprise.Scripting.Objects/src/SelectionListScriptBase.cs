namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for Selection list scripts.
/// </summary>
public abstract class SelectionListScriptBase : ScriptBase {
    #region Virtual methods

    /// <summary>
    /// Occurs when a document has been classified.
    /// </summary>
    /// <param name="document">Thedocument.</param>
    /// <param name="result">The field result.</param>
    public virtual void Document_AfterClassify(SCDocument document, SCSelectionListResult result) {}

    #endregion
}
