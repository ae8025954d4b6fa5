/*
 * Defines how PST files are read. A client, disposed after use, exposes a root folder. Folders
 * yield subfolders and message infos. Those message infos go back to the client to extract the
 * full message, count attachments or move the message to another folder.
 */
using System;
using System.Collections.Generic;
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    /// <summary>
    /// Abstraction layer interface for reading messages from PST files.
    /// </summary>
    internal interface IPstMailClient : IDisposable
    {
        IPstFolderInfo RootFolder { get; }
        Aspose.Email.MailMessage ExtractMailMessage(IPstMessageInfo msgInfo);
        MapiMessage ExtractMapiMessage(IPstMessageInfo msgInfo);
        int GetAttachmentCount(IPstMessageInfo msgInfo);
        void MoveItem(IPstMessageInfo msgInfo, IPstFolderInfo destinationFolder);
    }

    internal interface IPstFolderInfo
    {
        string DisplayName { get; }
        bool HasSubFolders { get; }
        IEnumerable<IPstFolderInfo> GetSubFolders();
        IEnumerable<IPstMessageInfo> GetContents();
        /// <summary>
        /// Same as GetContents, but filtered by an Aspose MailQuery.
        /// </summary>
        IEnumerable<IPstMessageInfo> GetContents(MailQuery query);
        IEnumerable<IPstMessageInfo> EnumerateMessages();
        /// <summary>
        /// Takes the raw identifier bytes, in the form exposed by IPstMessageInfo.EntryId.
        /// </summary>
        void DeleteChildItem(byte[] entryId);
        void AddMessage(MapiMessage message);
    }

    internal interface IPstMessageInfo
    {
        string EntryIdString { get; }
        byte[] EntryId { get; }
        string Subject { get; }
        string SenderRepresentativeName { get; }
        string DisplayTo { get; }
        string DisplayCC { get; }
    }
}
