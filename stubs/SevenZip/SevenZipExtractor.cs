// Stand-in for SevenZipSharp: SevenZipExtractor and its event and file-data types. No native 7z library is loaded;
// archives (7z, rar, zip, tar, ...) are read by SharpCompress. SetLibraryPath only records the path it is given.
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZip
{
    public class PercentDoneEventArgs : EventArgs
    {
        public PercentDoneEventArgs(byte percentDone)
        {
            PercentDone = percentDone;
        }

        public byte PercentDone { get; }
    }

    public class ProgressEventArgs : PercentDoneEventArgs
    {
        /// <summary>
        /// SevenZipSharp's ProgressEventArgs also carries PercentDelta; this one has only
        /// PercentDone.
        /// </summary>
        public ProgressEventArgs(byte percentDone) : base(percentDone)
        {
        }
    }

    public struct ArchiveFileInfo
    {
        public string FileName { get; set; }
        public bool IsDirectory { get; set; }
        public ulong Size { get; set; }
    }

    public sealed class SevenZipExtractor : IDisposable
    {
        private static string _libraryPath;
        private readonly IArchive _archive;

        public SevenZipExtractor(string archiveFullName)
        {
            _archive = ArchiveFactory.Open(archiveFullName);
        }

        public event EventHandler<ProgressEventArgs> Extracting;

        public event EventHandler<EventArgs> ExtractionFinished;

        public static void SetLibraryPath(string libraryPath) => _libraryPath = libraryPath;

        public IList<ArchiveFileInfo> ArchiveFileData => _archive.Entries.Select(e => new ArchiveFileInfo
        {
            FileName = e.Key,
            IsDirectory = e.IsDirectory,
            Size = (ulong)Math.Max(0, e.Size)
        }).ToList();

        public long UnpackedSize => _archive.TotalUncompressSize;

        public long PackedSize => _archive.TotalSize;

        private void ExtractArchive(string directory)
        {
            var entries = _archive.Entries.Where(e => !e.IsDirectory).ToList();
            var root = Path.GetFullPath(directory);
            for (var i = 0; i < entries.Count; i++)
            {
                var target = Path.GetFullPath(Path.Combine(root, entries[i].Key));
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new IOException("Archive entry '" + entries[i].Key + "' points outside the extraction folder.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entries[i].WriteToFile(target, new ExtractionOptions { Overwrite = true });
                // Progress steps by file here, not by bytes as 7-Zip reports it, so three files
                // give 33, 66 and 100.
                var percent = (byte)((i + 1) * 100 / entries.Count);
                Extracting?.Invoke(this, new ProgressEventArgs(percent));
            }
            ExtractionFinished?.Invoke(this, EventArgs.Empty);
        }

        public void BeginExtractArchive(string directory)
        {
            Task.Run(() => ExtractArchive(directory));
        }

        public void Dispose() => _archive.Dispose();
    }
}
