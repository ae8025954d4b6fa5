// Stand-in for Aspose.Email: not an Aspose type. A mail store kept as a folder tree of .eml/.msg files, used by the
// EWSClient stand-in (no served package talks to Exchange). A folder is a mail folder; each .eml or .msg file in it is a
// message; the read flag is kept in a header "X-Standin-Read: 1".
using Aspose.Email.Mapi;

namespace Aspose.Email
{
    internal sealed class FolderStore
    {
        internal const string ReadHeader = "X-Standin-Read";

        internal FolderStore(string root)
        {
            if (!Directory.Exists(root))
            {
                throw new NotSupportedException("Aspose.Email stand-in: '" + root + "' is not a folder of .eml/.msg files; reading Exchange mailboxes is not supported.");
            }
            Root = Path.GetFullPath(root);
        }

        internal string Root { get; }

        internal string Id(string fullPath) => Path.GetRelativePath(Root, fullPath).Replace('\\', '/');

        internal string FullPath(string id) => Path.GetFullPath(Path.Combine(Root, id ?? string.Empty));

        internal static bool IsMessageFile(string path)
        {
            var ext = Path.GetExtension(path);
            return ext.Equals(".eml", StringComparison.OrdinalIgnoreCase) || ext.Equals(".msg", StringComparison.OrdinalIgnoreCase);
        }

        internal IEnumerable<string> Messages(string folder, bool recursive)
        {
            return Directory.EnumerateFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(IsMessageFile)
                .OrderBy(p => p, StringComparer.Ordinal);
        }

        internal static MailMessage Read(string path) => MailMessage.Load(path);

        internal static MapiMessageFlags Flags(MailMessage m) => m.Headers[ReadHeader] == "1" ? MapiMessageFlags.MSGFLAG_READ : 0;

        internal string Move(string path, string destinationFolder)
        {
            Directory.CreateDirectory(destinationFolder);
            var target = Path.Combine(destinationFolder, Path.GetFileName(path));
            if (File.Exists(target))
            {
                target = Path.Combine(destinationFolder, Path.GetFileNameWithoutExtension(path) + "_" + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            }
            File.Move(path, target);
            return target;
        }

        internal static void Write(string folder, MailMessage message, bool read, string fileName = null)
        {
            message.Headers.Remove(ReadHeader);
            if (read)
            {
                message.Headers.Add(ReadHeader, "1");
            }
            var name = fileName ?? Guid.NewGuid().ToString("N") + ".eml";
            message.Save(Path.Combine(folder, Path.ChangeExtension(name, ".eml")), SaveOptions.DefaultEml);
        }
    }
}
