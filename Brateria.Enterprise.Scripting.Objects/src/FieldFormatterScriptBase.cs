namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for field formatter scripts.
/// </summary>
public abstract class FieldFormatterScriptBase : ScriptBase {
    #region Virtual methods

    /// <summary>
    /// Formats the given field value. 
    /// </summary>
    /// <param name="value">The field value to format.</param>
    /// <returns>The formatted field value, or null on error.</returns>
    public abstract FieldFormatterResult FormatField(string value);

    #endregion
}
