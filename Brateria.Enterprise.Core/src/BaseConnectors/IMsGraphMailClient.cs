namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// Enterprise-owned abstraction over an MS Graph-backed mail client. This is the only
/// type Core is allowed to use for Exchange Online access on the Graph branch.
/// </summary>
internal interface IMsGraphMailClient : IDisposable
{
    /// <summary>
    /// Every call is synchronous and takes the token, so cancellation is the only way to cut a slow
    /// Graph request short.
    /// </summary>
    GraphMailboxInfo GetMailboxInfo(System.Threading.CancellationToken ct);

    GraphMailFolderInfo GetFolder(string folderId, System.Threading.CancellationToken ct);

    /// <summary>
    /// Returns a fully loaded List, not a lazy sequence.
    /// </summary>
    List<GraphMailFolderInfo> ListSubFolders(string parentFolderId, System.Threading.CancellationToken ct);

    GraphMailFolderInfo CreateFolder(string parentFolderId, string displayName, System.Threading.CancellationToken ct);

    void DeleteFolder(string folderId, System.Threading.CancellationToken ct);

    /// <summary>
    /// top defaults to 100 and comes after ct, so a caller must pass ct to set it.
    /// </summary>
    List<MsGraphMessageInfo> ListMessages(string folderId, MsGraphMailQuery query, bool recursive, System.Threading.CancellationToken ct, int top = 100);

    Aspose.Email.MailMessage FetchMessage(string messageId, System.Threading.CancellationToken ct);

    string MoveMessage(string messageId, string destinationFolderId, System.Threading.CancellationToken ct);

    /// <summary>
    /// permanent picks between a hard delete and a recoverable one.
    /// </summary>
    void DeleteMessage(string messageId, bool permanent, System.Threading.CancellationToken ct);

    void SetReadFlag(string messageId, bool isRead, System.Threading.CancellationToken ct);
}
