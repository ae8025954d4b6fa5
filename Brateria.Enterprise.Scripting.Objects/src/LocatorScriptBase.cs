using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for Locator scripts.
/// </summary>
public abstract class LocatorScriptBase : ScriptBase {
    #region Virtual methods

    /// <summary>
    /// Searches through the text and validate the strings against each other.
    /// </summary>
    /// <param name="targetText">List of target string to look for.</param>
    /// <param name="files">List of <see cref="SCDocument"/>.</param>
    /// <param name="ignorePageRestrictions">Value indicating that the call should ignore any page/mediums restrictions.</param>
    /// <param name="fileCriteria">Additional string parameter/criteria for file lookup.</param>
    /// <returns>List of <see cref="SCAlternative"/>. </returns>
    public abstract List<SCAlternative> Execute(List<string> targetText, List<SCDocument> files, bool ignorePageRestrictions, string fileCriteria);

    #endregion
}
