using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
///     The mail operations each mail connector (EWS, Microsoft Graph) carries out on its mailbox.
/// </summary>
public abstract partial class BaseMailConnector
{
    /// <summary>
    ///     Runs rule matching for an imported message; false when it failed or was not finished.
    /// </summary>
    public abstract bool ProcessRuleMatchingMail(BaseDocumentProcess docProcess, bool handleErrors);

    /// <summary>
    ///     Saves a message of the given user's folder to a file.
    /// </summary>
    public abstract void DownloadMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string fileName);

    /// <summary>
    ///     Moves a message of the given user from one mail folder to another.
    /// </summary>
    public abstract void MoveMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string targetFolderName);

    /// <summary>
    ///     Moves a message on a manual action (portal, rollback), optionally marking it read. The last two
    ///     parameters carry the names the portal passes them by; the connectors read them as ignoreNotFound
    ///     (a message no longer found is no error) and setReadFlag.
    /// </summary>
    public abstract void MoveMessageManualAction(BaseDocumentProcess docProcess, BaseAccountSettings account, int userIndex, string messageUri, string folderName, string targetFolderName, int processId, bool isMailFolderWatched, bool retrySend = true);

    /// <summary>
    ///     Deletes a message on a manual action.
    /// </summary>
    public abstract void DeleteMessageManualAction(BaseDocumentProcess docProcess, int userIndex, BaseAccountSettings account, string messageUri, string folderName, int processId);
}
