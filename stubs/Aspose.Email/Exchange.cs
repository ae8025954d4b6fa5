// Stand-in for Aspose.Email: the Exchange Web Services client (IEWSClient). No served package talks EWS, so
// EWSClient.GetEWSClient accepts only a local FOLDER (a path or file:// URI) laid out as a mailbox: each subfolder is a
// mail folder (Inbox, Drafts, ...), each .eml/.msg file a message (see FolderStore). Any other address throws
// NotSupportedException. Folder and message URIs are paths relative to that folder.
using System.Net;
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;

namespace Aspose.Email.Clients.Exchange
{
    public enum ExchangeMessageFlag
    {
        Read = 1
    }

    public class ExchangeListMessagesOptions
    {
    }

    public class ExchangeQueryBuilder : MailQueryBuilder
    {
        public void HasNoFlags(ExchangeMessageFlag flags) => Query.Conditions.Add((m, f) => ((long)f & (long)flags) == 0);
    }

    public class ExchangeMailboxInfo
    {
        public string RootUri { get; internal set; }
        public string InboxUri { get; internal set; }
        public string TasksUri { get; internal set; }
        public string JournalUri { get; internal set; }
        public string DraftsUri { get; internal set; }
        public string ContactsUri { get; internal set; }
        public string CalendarUri { get; internal set; }
    }

    public class ExchangeFolderInfo
    {
        public string Uri { get; internal set; }
        public string DisplayName { get; internal set; }
        public int ChildFolderCount { get; internal set; }
    }

    public class ExchangeMessageInfo
    {
        public string UniqueUri { get; internal set; }
        public string MessageId { get; internal set; }
        public DateTime Date { get; internal set; }
        public string Subject { get; internal set; }
        public MailAddress From { get; internal set; }
        public MailAddressCollection To { get; internal set; }
        public MailAddressCollection CC { get; internal set; }
        public long Size { get; internal set; }
    }

    public class ExchangeMessageInfoCollection : List<ExchangeMessageInfo>
    {
    }

    public class ExchangeFolderInfoCollection : List<ExchangeFolderInfo>
    {
    }
}

namespace Aspose.Email.Clients.Exchange.WebService
{
    public enum DeletionType
    {
        Full,
        MoveToDeletedItems,
        SoftDelete
    }

    public class DeletionOptions
    {
        public DeletionOptions(DeletionType deletionType)
        {
            DeletionType = deletionType;
        }

        public DeletionType DeletionType { get; }
    }

    public enum ItemChoice
    {
        PrimarySmtpAddress,
        SmtpAddress,
        PrincipalName,
        SID
    }

    public interface IEWSClient : IDisposable
    {
        IWebProxy Proxy { get; set; }

        void ImpersonateUser(ItemChoice itemChoice, string itemId);

        ExchangeMailboxInfo GetMailboxInfo();

        ExchangeMailboxInfo GetMailboxInfo(string mailbox);

        ExchangeMessageInfoCollection ListMessages(string folder, MailQuery query, bool recursive);

        ExchangeMessageInfoCollection ListMessages(string folder, bool recursive);

        ExchangeMessageInfoCollection ListMessages(string folder, int maxNumberOfMessages);

        ExchangeMessageInfoCollection ListMessages(string folder, int maxNumberOfMessages, MailQuery query, bool recursive);

        ExchangeMessageInfoCollection ListMessages(string folder, int maxNumberOfMessages, ExchangeListMessagesOptions options);

        ExchangeFolderInfoCollection ListSubFolders(string parentFolderUri);

        MailMessage FetchMessage(string uniqueUri);

        void SetReadFlag(string messageUri);

        void SetReadFlag(string messageUri, bool isRead);

        string MoveItem(string itemUri, string destinationFolderUri);

        void DeleteItem(string itemUri, DeletionOptions options);

        ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName);

        void DeleteFolder(string folderUri);

        void Send(MailMessage message);
    }

    public static class EWSClient
    {
        /// <summary>
        /// The credentials are never read here, so nothing is authenticated; the library's client
        /// signs in to the server with them.
        /// </summary>
        public static IEWSClient GetEWSClient(string mailboxUri, ICredentials credentials)
        {
            var path = Uri.TryCreate(mailboxUri, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : mailboxUri;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                throw new NotSupportedException("Aspose.Email stand-in: connecting to the Exchange server '" + mailboxUri + "' is not supported (no served EWS client); only a local mailbox folder can be opened.");
            }
            return new FolderEwsClient(new FolderStore(path));
        }

        public static IEWSClient GetEWSClient(string mailboxUri, string username, string password, string domain)
            => GetEWSClient(mailboxUri, new NetworkCredential(username, password, domain));

        private sealed class FolderEwsClient : IEWSClient
        {
            private readonly FolderStore _store;

            internal FolderEwsClient(FolderStore store)
            {
                _store = store;
            }

            public IWebProxy Proxy { get; set; }

            /// <summary>
            /// Both arguments are ignored in this stub, so later calls still act on the opened
            /// folder; the library's client acts on the impersonated user's mailbox after this
            /// call.
            /// </summary>
            public void ImpersonateUser(ItemChoice itemChoice, string itemId)
            {
            }

            public ExchangeMailboxInfo GetMailboxInfo() => new ExchangeMailboxInfo
            {
                RootUri = string.Empty,
                InboxUri = "Inbox",
                TasksUri = "Tasks",
                JournalUri = "Journal",
                DraftsUri = "Drafts",
                ContactsUri = "Contacts",
                CalendarUri = "Calendar"
            };

            /// <summary>
            /// The mailbox argument is ignored and the same fixed folder names come back; the
            /// library returns the folder URIs of the named mailbox.
            /// </summary>
            public ExchangeMailboxInfo GetMailboxInfo(string mailbox) => GetMailboxInfo();

            public ExchangeMessageInfoCollection ListMessages(string folder, MailQuery query, bool recursive) => List(folder, int.MaxValue, query, recursive);

            public ExchangeMessageInfoCollection ListMessages(string folder, bool recursive) => List(folder, int.MaxValue, null, recursive);

            public ExchangeMessageInfoCollection ListMessages(string folder, int maxNumberOfMessages) => List(folder, maxNumberOfMessages, null, false);

            public ExchangeMessageInfoCollection ListMessages(string folder, int maxNumberOfMessages, MailQuery query, bool recursive) => List(folder, maxNumberOfMessages, query, recursive);

            public ExchangeMessageInfoCollection ListMessages(string folder, int maxNumberOfMessages, ExchangeListMessagesOptions options) => List(folder, maxNumberOfMessages, null, false);

            private ExchangeMessageInfoCollection List(string folder, int max, MailQuery query, bool recursive)
            {
                var result = new ExchangeMessageInfoCollection();
                var dir = _store.FullPath(folder);
                if (!Directory.Exists(dir))
                {
                    return result;
                }
                foreach (var path in _store.Messages(dir, recursive))
                {
                    if (result.Count >= max)
                    {
                        break;
                    }
                    using var m = FolderStore.Read(path);
                    var flags = FolderStore.Flags(m);
                    if (query != null && !query.Matches(m, flags))
                    {
                        continue;
                    }
                    result.Add(new ExchangeMessageInfo
                    {
                        UniqueUri = _store.Id(path),
                        MessageId = m.MessageId,
                        Date = m.Date,
                        Subject = m.Subject,
                        From = m.From,
                        To = m.To,
                        CC = m.CC,
                        Size = new FileInfo(path).Length
                    });
                }
                return result;
            }

            public ExchangeFolderInfoCollection ListSubFolders(string parentFolderUri)
            {
                var result = new ExchangeFolderInfoCollection();
                var dir = _store.FullPath(parentFolderUri);
                if (Directory.Exists(dir))
                {
                    result.AddRange(Directory.EnumerateDirectories(dir).OrderBy(p => p, StringComparer.Ordinal).Select(Folder));
                }
                return result;
            }

            private ExchangeFolderInfo Folder(string path) => new ExchangeFolderInfo
            {
                Uri = _store.Id(path),
                DisplayName = Path.GetFileName(path),
                ChildFolderCount = Directory.EnumerateDirectories(path).Count()
            };

            public MailMessage FetchMessage(string uniqueUri) => FolderStore.Read(_store.FullPath(uniqueUri));

            public void SetReadFlag(string messageUri) => SetReadFlag(messageUri, true);

            /// <summary>
            /// The file is rewritten through FolderStore.Write, which saves it with an .eml
            /// extension, so a .msg message gets a new URI ending in .eml; an Exchange item keeps
            /// its URI when its read flag changes.
            /// </summary>
            public void SetReadFlag(string messageUri, bool isRead)
            {
                var path = _store.FullPath(messageUri);
                using var m = FolderStore.Read(path);
                File.Delete(path);
                FolderStore.Write(Path.GetDirectoryName(path), m, isRead, Path.GetFileName(path));
            }

            public string MoveItem(string itemUri, string destinationFolderUri) => _store.Id(_store.Move(_store.FullPath(itemUri), _store.FullPath(destinationFolderUri)));

            /// <summary>
            /// Only MoveToDeletedItems keeps the item, in a Deleted Items folder under the root;
            /// Full, SoftDelete and null options all remove the file or folder at once, whereas
            /// Exchange keeps a soft-deleted item recoverable.
            /// </summary>
            public void DeleteItem(string itemUri, DeletionOptions options)
            {
                var path = _store.FullPath(itemUri);
                if (options?.DeletionType == DeletionType.MoveToDeletedItems)
                {
                    _store.Move(path, _store.FullPath("Deleted Items"));
                }
                else if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    File.Delete(path);
                }
            }

            public ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName)
            {
                var path = Path.Combine(_store.FullPath(parentFolderUri), folderName);
                Directory.CreateDirectory(path);
                return Folder(path);
            }

            public void DeleteFolder(string folderUri) => Directory.Delete(_store.FullPath(folderUri), true);

            /// <summary>
            /// Nothing is delivered in this stub: the message is only stored, marked read, under a
            /// new file name in Sent Items, whereas the library's Send hands it to Exchange for
            /// delivery.
            /// </summary>
            public void Send(MailMessage message)
            {
                var dir = _store.FullPath("Sent Items");
                Directory.CreateDirectory(dir);
                FolderStore.Write(dir, message, true);
            }

            public void Dispose()
            {
            }
        }
    }
}
