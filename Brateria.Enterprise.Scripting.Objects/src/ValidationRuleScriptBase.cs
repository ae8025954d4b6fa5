namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for Validation rule scripts.
/// </summary>
public abstract class ValidationRuleScriptBase : ScriptBase {
    #region Abstract method

    /// <summary>
    /// Validates the given document and its extraction result. 
    /// </summary>
    /// <param name="document">The document to be validated.</param>
    /// <param name="result">The extraction result to be validated.</param>
    /// <returns>The validation rule result.</returns>
    public abstract ValidationRuleResult Validate(SCDocument document, SCExtractionResult result);

    #endregion
}
