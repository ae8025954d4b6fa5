// Stand-in for Aspose.Email: PersonalStorage (Outlook PST). No served package reads or writes .pst files, so this
// stand-in opens a FOLDER of .eml/.msg files instead (subfolders are PST folders); FromFile on a real .pst file throws
// NotSupportedException. The read flag is kept in each message (see FolderStore).
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;

namespace Aspose.Email.Storage.Pst
{
    public class PersonalStorage : IDisposable
    {
        private readonly FolderStore _store;

        private PersonalStorage(FolderStore store)
        {
            _store = store;
        }

        public static PersonalStorage FromFile(string path) => new PersonalStorage(new FolderStore(path));

        public FolderInfo RootFolder => new FolderInfo(_store, _store.Root);

        public MapiMessage ExtractMessage(MessageInfo info)
        {
            var mail = FolderStore.Read(info.Path);
            return MapiMessage.FromMailMessage(mail).WithFlags(FolderStore.Flags(mail));
        }

        public void MoveItem(MessageInfo item, FolderInfo destinationFolder) => _store.Move(item.Path, destinationFolder.Path);

        public void Dispose()
        {
        }
    }

    public class FolderInfo
    {
        private readonly FolderStore _store;

        internal FolderInfo(FolderStore store, string path)
        {
            _store = store;
            Path = path;
        }

        internal string Path { get; }

        public string DisplayName => Path == _store.Root ? string.Empty : System.IO.Path.GetFileName(Path);

        public bool HasSubFolders => Directory.EnumerateDirectories(Path).Any();

        public FolderInfoCollection GetSubFolders()
        {
            var list = new FolderInfoCollection();
            list.AddRange(Directory.EnumerateDirectories(Path).OrderBy(p => p, StringComparer.Ordinal).Select(p => new FolderInfo(_store, p)));
            return list;
        }

        public MessageInfoCollection GetContents() => GetContents(null);

        public MessageInfoCollection GetContents(MailQuery query)
        {
            var list = new MessageInfoCollection();
            list.AddRange(_store.Messages(Path, false).Where(p => FolderStore.Matches(p, query)).Select(p => MessageInfo.Create(_store, p)));
            return list;
        }

        public IEnumerable<MessageInfo> EnumerateMessages() => _store.Messages(Path, false).Select(p => MessageInfo.Create(_store, p));

        public void DeleteChildItem(byte[] entryId)
        {
            var path = _store.FullPath(Encoding.UTF8.GetString(entryId));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void AddMessage(MapiMessage message)
        {
            FolderStore.Write(Path, message.ToMailMessage(new MailConversionOptions()), (message.Flags & MapiMessageFlags.MSGFLAG_READ) != 0);
        }
    }

    public class MessageInfo
    {
        internal string Path { get; private set; }

        public string EntryIdString { get; private set; }
        public byte[] EntryId => Encoding.UTF8.GetBytes(EntryIdString);
        public string Subject { get; private set; }
        public string SenderRepresentativeName { get; private set; }
        public string DisplayTo { get; private set; }
        public string DisplayCC { get; private set; }

        internal static MessageInfo Create(FolderStore store, string path)
        {
            using var m = FolderStore.Read(path);
            return new MessageInfo
            {
                Path = path,
                EntryIdString = store.Id(path),
                Subject = m.Subject,
                SenderRepresentativeName = m.From?.DisplayName is { Length: > 0 } n ? n : m.From?.Address,
                DisplayTo = string.Join("; ", m.To.Select(a => string.IsNullOrEmpty(a.DisplayName) ? a.Address : a.DisplayName)),
                DisplayCC = string.Join("; ", m.CC.Select(a => string.IsNullOrEmpty(a.DisplayName) ? a.Address : a.DisplayName))
            };
        }
    }

    public class MessageInfoCollection : List<MessageInfo>
    {
    }

    public class FolderInfoCollection : List<FolderInfo>
    {
    }
}
