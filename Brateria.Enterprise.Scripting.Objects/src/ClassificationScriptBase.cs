using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for Classification scripts.
/// </summary>
public abstract class ClassificationScriptBase : ScriptBase {
    #region Virtual methods

    /// <summary>
    /// Gets a value indicating whether the document is of a certain type.
    /// </summary>
    /// <param name="document">The document to classify.</param>
    /// <param name="documentTypes">List of document types with values for the probability that the document is of this type.</param>
    /// <returns>A list of document types - e.g. the most likely of these types.</returns>
    public virtual List<string> Classify(SCDocument document, List<string> documentTypes) {
        // The default returns null, not an empty list, so callers must treat null as no result
        // from the script.
        return null;
    }

    #endregion
}
