// Stand-in for Aspose.Zip: SevenZipArchive and its entries, read by SharpCompress (7z, and whatever other archive
// format SharpCompress recognises). Entries are plain or encrypted as SharpCompress reports them; an encrypted entry
// is extracted by reopening the archive with the password given.
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Aspose.Zip.SevenZip
{
    public class SevenZipArchive : IDisposable
    {
        private readonly IArchive _archive;

        /// <summary>
        /// Only a path opens an archive here; Aspose.Zip can also open a stream.
        /// </summary>
        public SevenZipArchive(string path)
        {
            Path = path;
            _archive = ArchiveFactory.Open(path);
            Entries = _archive.Entries.Select((e, i) => e.IsEncrypted
                ? (SevenZipArchiveEntry)new SevenZipArchiveEntryEncrypted(this, e, i)
                : new SevenZipArchiveEntryPlain(this, e, i)).ToList().AsReadOnly();
        }

        internal string Path { get; }

        public IReadOnlyList<SevenZipArchiveEntry> Entries { get; }

        public void Dispose() => _archive.Dispose();
    }

    public abstract class SevenZipArchiveEntry
    {
        private readonly SevenZipArchive _owner;
        private readonly IArchiveEntry _entry;
        private readonly int _index;

        internal SevenZipArchiveEntry(SevenZipArchive owner, IArchiveEntry entry, int index)
        {
            _owner = owner;
            _entry = entry;
            _index = index;
        }

        public string Name => _entry.Key;
        public bool IsDirectory => _entry.IsDirectory;
        public ulong UncompressedSize => (ulong)Math.Max(0, _entry.Size);
        public ulong CompressedSize => (ulong)Math.Max(0, _entry.CompressedSize);

        public FileInfo Extract(string path)
        {
            _entry.WriteToFile(path, new ExtractionOptions { Overwrite = true });
            return new FileInfo(path);
        }

        public FileInfo Extract(string path, string password)
        {
            try
            {
                using var archive = ArchiveFactory.Open(_owner.Path, new ReaderOptions { Password = password });
                archive.Entries.ElementAt(_index).WriteToFile(path, new ExtractionOptions { Overwrite = true });
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidFormatException or InvalidOperationException)
            {
                throw new InvalidDataException("Wrong password for entry '" + Name + "': " + ex.Message, ex);
            }
            return new FileInfo(path);
        }
    }

    public sealed class SevenZipArchiveEntryPlain : SevenZipArchiveEntry
    {
        internal SevenZipArchiveEntryPlain(SevenZipArchive owner, IArchiveEntry entry, int index) : base(owner, entry, index)
        {
        }
    }

    public sealed class SevenZipArchiveEntryEncrypted : SevenZipArchiveEntry
    {
        internal SevenZipArchiveEntryEncrypted(SevenZipArchive owner, IArchiveEntry entry, int index) : base(owner, entry, index)
        {
        }
    }
}
