namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for conversion scripts.
/// </summary>
public abstract class ConversionScriptBase : ScriptBase {
    #region Virtual methods

    /// <summary>
    /// Converts the given file to another file with a new file name.
    /// </summary>
    /// <param name="fileName">Name of the input file.</param>
    /// <param name="newFileName">Name of the new file.</param>
    /// <returns>The name of the converted file, or NULL on error.</returns>
    public abstract string ConvertFile(string fileName, string newFileName);

    #endregion
}
