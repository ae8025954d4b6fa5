namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for rule pattern scripts.
/// </summary>
public abstract class RulePatternScriptBase : ScriptBase {
    #region Abstract method

    /// <summary>
    /// Determine whether the import info object for a file matches a rule for classification.
    /// </summary>
    /// <param name="info">Import info object for a file in a import batch.</param>
    /// <returns>True if import info matches a rule, false otherwise.</returns>
    public abstract bool IsMatch(SCIImportInfo info);

    #endregion
}
