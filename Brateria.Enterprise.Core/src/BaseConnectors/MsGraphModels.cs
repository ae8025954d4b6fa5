using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// Ids of the two well-known folders of a Graph mailbox: the root of the folder tree and the inbox.
/// </summary>
internal sealed class GraphMailboxInfo
{
    internal string RootId { get; init; }
    internal string InboxId { get; init; }
}

/// <summary>
/// Plain copy of a Graph mail folder.
/// </summary>
internal sealed class GraphMailFolderInfo
{
    internal string Id { get; init; }
    internal string DisplayName { get; init; }
    internal int ChildFolderCount { get; init; }
}

/// <summary>
/// Copy of one listed Graph message. Id is the Graph item id (it changes when the message is moved),
/// MessageId the internet message id. To and Cc default to empty lists.
/// </summary>
internal sealed class MsGraphMessageInfo
{
    internal string Id { get; init; }
    internal string MessageId { get; init; }
    internal string Subject { get; init; }
    internal string From { get; init; }
    internal List<string> To { get; init; } = [];
    internal List<string> Cc { get; init; } = [];

    /// <summary>
    /// UTC, as Graph gives it.
    /// </summary>
    internal DateTime DateReceived { get; init; }
    internal long Size { get; init; }
}

/// <summary>
/// Pairs a listed message with the name and id of the folder it was listed from.
/// </summary>
internal class MsGraphMessageInfoExt
{
    public string MailFolder { get; set; }
    public string MailFolderId { get; set; }
    public MsGraphMessageInfo Info { get; set; }

    public MsGraphMessageInfoExt(string mailFolder, string mailFolderId, MsGraphMessageInfo info)
    {
        Info = info;
        MailFolder = mailFolder;
        MailFolderId = mailFolderId;
    }
}

/// <summary>
/// Which messages a listing returns, kept as the OData $filter text of the Graph request. Empty has
/// no filter and lists every message.
/// </summary>
internal sealed class MsGraphMailQuery
{
    internal static MsGraphMailQuery Empty { get; } = new MsGraphMailQuery();

    private MsGraphMailQuery()
    {
    }

    /// <summary>
    /// Received on or after receivedFrom and before receivedTo; as on the EWS branch, a receivedTo
    /// after the year 2050 means no upper bound. unreadOnly keeps only unread messages.
    /// </summary>
    internal MsGraphMailQuery(DateTime receivedFrom, DateTime receivedTo, bool unreadOnly)
    {
        var conditions = new List<string> { "receivedDateTime ge " + FormatDate(receivedFrom) };
        if (receivedTo.Year <= 2050)
        {
            conditions.Add("receivedDateTime lt " + FormatDate(receivedTo));
        }

        if (unreadOnly)
        {
            conditions.Add("isRead eq false");
        }

        Filter = string.Join(" and ", conditions);
    }

    /// <summary>
    /// The message with this internet message id.
    /// </summary>
    internal MsGraphMailQuery(string messageId)
    {
        Filter = "internetMessageId eq '" + (messageId ?? "").Replace("'", "''") + "'";
    }

    /// <summary>
    /// Null for Empty.
    /// </summary>
    internal string Filter { get; }

    private static string FormatDate(DateTime date)
    {
        return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    }
}
