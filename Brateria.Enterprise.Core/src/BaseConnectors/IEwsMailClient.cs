/*
 * Declares the Exchange Web Services mail operations Core may call, addressing folders and items
 * by URI strings and mailboxes by name. The ListMessages overloads combine an optional message
 * limit, MailQuery filter, recursion flag or ExchangeListMessagesOptions. The interface extends
 * IDisposable, so a client is disposed when its work is done.
 */
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Tools.Search;
using System.Net;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// Enterprise-owned abstraction over IEWSClient. This is the only type Core is allowed to use.
/// Aspose.Email.Clients.Exchange.IEWSClient must not appear outside the client implementation.
/// </summary>
internal interface IEwsMailClient : IDisposable
{
    IWebProxy? Proxy { get; set; }

    void ImpersonateUser(ItemChoice itemChoice, string itemId);

    EwsMailboxInfo GetMailboxInfo();

    EwsMailboxInfo GetMailboxInfo(string mailbox);

    IEnumerable<EwsMessageInfo> ListMessages(string folderUri, MailQuery query, bool recursive);

    IEnumerable<EwsMessageInfo> ListMessages(string folderUri, bool recursive);

    IEnumerable<EwsMessageInfo> ListMessages(string folderUri, int maxNumberOfMessages);

    IEnumerable<EwsMessageInfo> ListMessages(string folderUri, int maxNumberOfMessages, MailQuery query, bool recursive);

    IEnumerable<EwsMessageInfo> ListMessages(string folderUri, int maxNumberOfMessages, ExchangeListMessagesOptions options);

    IEnumerable<EwsFolderInfo> ListSubFolders(string folderUri);

    /// <summary>
    /// The message comes back as an Aspose MailMessage, so callers still handle that type even
    /// though the Exchange client type stays hidden.
    /// </summary>
    Aspose.Email.MailMessage FetchMessage(string uniqueUri);

    void SetReadFlag(string uniqueUri);

    void SetReadFlag(string uniqueUri, bool isRead);

    string MoveItem(string itemUri, string destinationFolderUri);

    void DeleteItem(string itemUri, DeletionOptions options);

    EwsFolderInfo CreateFolder(string parentFolderUri, string folderName);

    void DeleteFolder(string folderUri);
}
