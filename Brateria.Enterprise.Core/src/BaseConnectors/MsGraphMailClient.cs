/*
 * Wraps a Graph SDK client around one mailbox and exposes blocking folder and message operations.
 * Every request goes through Run, which waits for the task and turns Graph OData errors and
 * authentication failures into plain exceptions whose message starts with the error code or names
 * the auth type. SDK models are mapped into plain info objects by ToFolderInfo and ToMessageInfo.
 * Listings follow OData next links page by page, and a recursive message listing walks subfolders
 * through ListSubFolders. The client owns the GraphServiceClient and releases it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Brateria.Enterprise.Common;
using Microsoft.Graph;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item;
using GraphModels = Microsoft.Graph.Models;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// IMsGraphMailClient over the Microsoft Graph SDK: one mailbox (users/{mailbox}) reached with the
/// given credential. Graph errors are rethrown with their error code at the start of the message
/// (for example "ErrorItemNotFound: ..."), which is what the connector looks for.
/// </summary>
internal sealed class MsGraphMailClient : IMsGraphMailClient
{
    /// <summary>
    /// MAPI property PR_MESSAGE_SIZE, the only way Graph gives the size of a message.
    /// </summary>
    private const string MessageSizeProperty = "Integer 0x0E08";

    /// <summary>
    /// These select lists limit what Graph returns. ToFolderInfo and ToMessageInfo read only these
    /// fields, so a field mapped there but missing here comes back null.
    /// </summary>
    private static readonly string[] FolderFields = ["id", "displayName", "childFolderCount"];
    private static readonly string[] MessageFields = ["id", "internetMessageId", "subject", "from", "toRecipients", "ccRecipients", "receivedDateTime"];

    private readonly GraphServiceClient _graph;
    /// <summary>
    /// The request builder is made once, so every request is relative to users/{mailbox}.
    /// </summary>
    private readonly UserItemRequestBuilder _mailbox;
    private readonly MsGraphAuthTypes _authType;

    internal MsGraphMailClient(TokenCredential credential, string[] scopes, string mailbox, string baseUrl, MsGraphAuthTypes authType)
    {
        _graph = new GraphServiceClient(credential, scopes, baseUrl);
        _mailbox = _graph.Users[mailbox];
        _authType = authType;
    }

    public GraphMailboxInfo GetMailboxInfo(CancellationToken ct)
    {
        // "msgfolderroot" and "inbox" are Graph well-known folder names. Each is fetched in its
        // own request with only its id selected.
        var root = Run(() => _mailbox.MailFolders["msgfolderroot"].GetAsync(rc => rc.QueryParameters.Select = ["id"], ct));
        var inbox = Run(() => _mailbox.MailFolders["inbox"].GetAsync(rc => rc.QueryParameters.Select = ["id"], ct));
        return new GraphMailboxInfo
        {
            RootId = root.Id,
            InboxId = inbox.Id
        };
    }

    public GraphMailFolderInfo GetFolder(string folderId, CancellationToken ct)
    {
        return ToFolderInfo(Run(() => _mailbox.MailFolders[folderId].GetAsync(rc => rc.QueryParameters.Select = FolderFields, ct)));
    }

    public List<GraphMailFolderInfo> ListSubFolders(string parentFolderId, CancellationToken ct)
    {
        var folders = new List<GraphMailFolderInfo>();
        var childFolders = _mailbox.MailFolders[parentFolderId].ChildFolders;
        var page = Run(() => childFolders.GetAsync(rc =>
        {
            rc.QueryParameters.Select = FolderFields;
            // Only the first request sets the page size. A next link already carries the query
            // options, so later pages are fetched from the URL alone.
            rc.QueryParameters.Top = 100;
        }, ct));

        while (page != null)
        {
            folders.AddRange((page.Value ?? []).Select(ToFolderInfo));
            // Paging stops at the first page without a next link, and a null page also ends the
            // loop.
            if (string.IsNullOrEmpty(page.OdataNextLink))
            {
                break;
            }

            var nextLink = page.OdataNextLink;
            page = Run(() => childFolders.WithUrl(nextLink).GetAsync(cancellationToken: ct));
        }

        return folders;
    }

    public GraphMailFolderInfo CreateFolder(string parentFolderId, string displayName, CancellationToken ct)
    {
        var folder = new GraphModels.MailFolder { DisplayName = displayName };
        return ToFolderInfo(Run(() => _mailbox.MailFolders[parentFolderId].ChildFolders.PostAsync(folder, cancellationToken: ct)));
    }

    public void DeleteFolder(string folderId, CancellationToken ct)
    {
        Run(() => _mailbox.MailFolders[folderId].DeleteAsync(cancellationToken: ct));
    }

    /// <summary>
    /// top is the page size of each request; every page is read. recursive adds the messages of
    /// all folders below, depth first, after those of the folder itself.
    /// </summary>
    public List<MsGraphMessageInfo> ListMessages(string folderId, MsGraphMailQuery query, bool recursive, CancellationToken ct, int top = 100)
    {
        var messages = new List<MsGraphMessageInfo>();
        var folderMessages = _mailbox.MailFolders[folderId].Messages;
        var page = Run(() => folderMessages.GetAsync(rc =>
        {
            rc.QueryParameters.Select = MessageFields;
            // Each message is expanded with just the size extended property, so ToMessageInfo can
            // take the first entry as the size.
            rc.QueryParameters.Expand = ["singleValueExtendedProperties($filter=id eq '" + MessageSizeProperty + "')"];
            // A null query, or Empty, leaves Filter null, so no $filter is sent and every message
            // is listed.
            rc.QueryParameters.Filter = query?.Filter;
            rc.QueryParameters.Top = top;
        }, ct));

        while (page != null)
        {
            messages.AddRange((page.Value ?? []).Select(ToMessageInfo));
            if (string.IsNullOrEmpty(page.OdataNextLink))
            {
                break;
            }

            var nextLink = page.OdataNextLink;
            page = Run(() => folderMessages.WithUrl(nextLink).GetAsync(cancellationToken: ct));
        }

        // Each subfolder call recurses again, so the whole subtree is read depth first. Every
        // folder at every level pages on its own with the same page size.
        if (recursive)
        {
            foreach (var folder in ListSubFolders(folderId, ct))
            {
                messages.AddRange(ListMessages(folder.Id, query, true, ct, top));
            }
        }

        return messages;
    }

    /// <summary>
    /// Downloads the MIME content of the message.
    /// </summary>
    public Aspose.Email.MailMessage FetchMessage(string messageId, CancellationToken ct)
    {
        // The content stream is disposed only after Load has read it into the returned message.
        using var content = Run(() => _mailbox.Messages[messageId].Content.GetAsync(cancellationToken: ct));
        return Aspose.Email.MailMessage.Load(content);
    }

    /// <summary>
    /// Returns the id the message has in the target folder.
    /// </summary>
    public string MoveMessage(string messageId, string destinationFolderId, CancellationToken ct)
    {
        var body = new Microsoft.Graph.Users.Item.Messages.Item.Move.MovePostRequestBody { DestinationId = destinationFolderId };
        // Graph returns the moved message, and its Id is taken from that result because the item
        // id changes on a move.
        return Run(() => _mailbox.Messages[messageId].Move.PostAsync(body, cancellationToken: ct)).Id;
    }

    /// <summary>
    /// A delete that is not permanent moves the message to Deleted Items.
    /// </summary>
    public void DeleteMessage(string messageId, bool permanent, CancellationToken ct)
    {
        if (permanent)
        {
            // Permanent deletion uses the permanentDelete action rather than the DELETE request
            // below.
            Run(() => _mailbox.Messages[messageId].PermanentDelete.PostAsync(cancellationToken: ct));
        }
        else
        {
            Run(() => _mailbox.Messages[messageId].DeleteAsync(cancellationToken: ct));
        }
    }

    public void SetReadFlag(string messageId, bool isRead, CancellationToken ct)
    {
        // The patch body sets only IsRead, so no other property of the message is changed.
        Run(() => _mailbox.Messages[messageId].PatchAsync(new GraphModels.Message { IsRead = isRead }, cancellationToken: ct));
    }

    public void Dispose()
    {
        _graph.Dispose();
    }

    private T Run<T>(Func<Task<T>> call)
    {
        try
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the catch clauses below see ODataError directly.
            return call().GetAwaiter().GetResult();
        }
        catch (ODataError ex)
        {
            // A code "ErrorItemNotFound" with message "x" becomes "ErrorItemNotFound: x". Without
            // an error body it becomes the status code, for example "404: " plus the exception
            // message. The original is kept as the inner exception.
            throw new Exception((ex.Error?.Code ?? ex.ResponseStatusCode.ToString()) + ": " + (ex.Error?.Message ?? ex.Message), ex);
        }
        catch (AuthenticationFailedException ex)
        {
            // Any other exception passes through unchanged.
            throw new Exception("MS Graph authentication (" + _authType + ") failed: " + ex.Message, ex);
        }
    }

    private void Run(Func<Task> call)
    {
        // Calls without a result are wrapped to return a dummy true, so they get the same error
        // translation.
        Run(async () =>
        {
            await call();
            return true;
        });
    }

    private static GraphMailFolderInfo ToFolderInfo(GraphModels.MailFolder folder)
    {
        return new GraphMailFolderInfo
        {
            Id = folder.Id,
            DisplayName = folder.DisplayName ?? "",
            ChildFolderCount = folder.ChildFolderCount ?? 0
        };
    }

    private static MsGraphMessageInfo ToMessageInfo(GraphModels.Message message)
    {
        // The listing expands only the size property (Graph names it back as "Integer 0xe08").
        var size = message.SingleValueExtendedProperties?.FirstOrDefault()?.Value;
        // A missing or unparsable size gives 0, a missing received time gives DateTime.MinValue,
        // and recipients without an address are dropped from To and Cc. From stays null in that
        // case.
        return new MsGraphMessageInfo
        {
            Id = message.Id,
            MessageId = message.InternetMessageId,
            Subject = message.Subject,
            From = FormatAddress(message.From),
            To = (message.ToRecipients ?? []).Select(FormatAddress).Where(p => p != null).ToList(),
            Cc = (message.CcRecipients ?? []).Select(FormatAddress).Where(p => p != null).ToList(),
            DateReceived = message.ReceivedDateTime?.UtcDateTime ?? DateTime.MinValue,
            Size = long.TryParse(size, out var value) ? value : 0
        };
    }

    /// <summary>
    /// Written as the EWS branch writes addresses: "Name" &lt;address&gt;, or the bare address
    /// without a name. Null when the recipient has no address.
    /// </summary>
    private static string FormatAddress(GraphModels.Recipient recipient)
    {
        var address = recipient?.EmailAddress;
        // A null recipient, a recipient with no EmailAddress, or one with an empty address all
        // yield null.
        if (address == null || string.IsNullOrEmpty(address.Address))
        {
            return null;
        }

        return new Aspose.Email.MailAddress(address.Address, address.Name).ToString();
    }
}
