namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for file image insertion downloader scripts.
/// The reason for class is in need to accommodate portable execution of pdf download from restricted access sites.
/// </summary>
public abstract class FileInsertionDownloadScriptBase : ScriptBase {
    #region Abstract method

    /// <summary>
    /// Gets local path for downloaded file
    /// </summary>
    /// <param name="uri">The resource uri.</param>
    /// <param name="internalPath">Remote internal path if any</param>
    /// <returns>Path.</returns>
    public abstract string DownloadFile(string uri, string internalPath);

    #endregion
}
