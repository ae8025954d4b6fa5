// Stand-in for Aspose.Email: PersonalStorage (Outlook PST). No served package reads .pst files and reading the format would
// outgrow all its callers, so FromFile refuses every file with NotSupportedException; no storage, folder or message object
// exists here, and the other members are those the project calls.
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;

namespace Aspose.Email.Storage.Pst
{
    public class PersonalStorage : IDisposable
    {
        private PersonalStorage()
        {
        }

        public static PersonalStorage FromFile(string path) =>
            throw new NotSupportedException("Aspose.Email stand-in: reading the PST file '" + path + "' is not supported (no served PST reader).");

        public FolderInfo RootFolder => null;

        public MapiMessage ExtractMessage(MessageInfo info) => null;

        public void MoveItem(MessageInfo item, FolderInfo destinationFolder)
        {
        }

        public void Dispose()
        {
        }
    }

    public class FolderInfo
    {
        private FolderInfo()
        {
        }

        public string DisplayName { get; }

        public bool HasSubFolders { get; }

        public FolderInfoCollection GetSubFolders() => null;

        public MessageInfoCollection GetContents() => null;

        public MessageInfoCollection GetContents(MailQuery query) => null;

        public IEnumerable<MessageInfo> EnumerateMessages() => null;

        public void DeleteChildItem(byte[] entryId)
        {
        }

        public void AddMessage(MapiMessage message)
        {
        }
    }

    public class MessageInfo
    {
        private MessageInfo()
        {
        }

        public string EntryIdString { get; }
        public byte[] EntryId { get; }
        public string Subject { get; }
        public string SenderRepresentativeName { get; }
        public string DisplayTo { get; }
        public string DisplayCC { get; }
    }

    public class MessageInfoCollection : List<MessageInfo>
    {
    }

    public class FolderInfoCollection : List<FolderInfo>
    {
    }
}
