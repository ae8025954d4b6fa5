using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for file import scripts.
/// </summary>
public abstract class FileImportScriptBase : ScriptBase {
    #region Abstract method

    /// <summary>
    /// Gets the file batches.
    /// </summary>
    /// <param name="folder">The folder according to the settings.</param>
    /// <returns>A list of file batches.</returns>
    public abstract List<SCFileImportBatch> ImportFiles(string folder);

    #endregion
}
