/*
 * Tests for ZipExtractor. Each builds an archive on disk, extracts it into an "out" folder under
 * the parent document, and checks one of three things: the document tree built from archive
 * folders, the rejection of an entry that escapes the target, or the refusal of an entry whose
 * compression ratio is too high.
 */
using System.IO.Compression;
using Brateria.Enterprise.Activities.FileInsertion.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ZipExtractorTests
{
    /// <summary>
    /// Each entry holds "content of &lt;name&gt;", so every extracted file can be traced back to
    /// its entry. The archive is disposed before the caller reads the file.
    /// </summary>
    private static string Zip(string folder, params string[] entries)
    {
        var zip = Path.Combine(folder, "upload.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write("content of " + entry);
        }
        return zip;
    }

    [Fact]
    public void AnArchiveBecomesDocumentsInFolderDocumentsOfItsOwn()
    {
        var folder = TestPdf.NewFolder();
        var zip = Zip(folder, "a.pdf", "letters/b.pdf");
        var parent = new WorkflowDocument("upload.zip", zip);
        // NotCombinedRecursive turns a folder in the archive into a folder document holding that
        // folder's files.
        var settings = new ContentSettings { ZipFileHandling = ZipFileHandling.NotCombinedRecursive, SelectedFileFormats = { SupportedFileFormats.PDF } };
        var target = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;

        // The count is 2, for the two files; the folder document is not counted.
        var count = new ZipExtractor(new Progress<ProgressMessage>(), 1).ExtractZip(zip, target, settings, parent);

        Assert.Equal(2, count);
        var letters = Assert.Single(parent.Children, c => c.OriginType == OriginTypes.Folder);
        Assert.Equal("letters", letters.OriginalFileName);
        var a = Assert.Single(parent.Children, c => c.OriginType != OriginTypes.Folder);
        var b = Assert.Single(letters.Children);
        // The first medium of each document is the extracted file, and its text names the entry it
        // came from.
        Assert.Equal("content of a.pdf", File.ReadAllText(a.Media[0].FileName));
        Assert.Equal("content of letters/b.pdf", File.ReadAllText(b.Media[0].FileName));
    }

    [Fact]
    public void AnEntryPointingOutOfTheTargetFolderStopsTheExtraction()
    {
        var folder = TestPdf.NewFolder();
        // Resolved against "out", "../evil.pdf" would land in the test folder beside it.
        var zip = Zip(folder, "../evil.pdf");
        var extractor = new ZipExtractor(new Progress<ProgressMessage>(), 1);
        var target = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;

        Assert.Throws<InvalidDataException>(() => extractor.ExtractZip(zip, target, new ContentSettings(), new WorkflowDocument("upload.zip", zip)));
        // The entry is recorded as rejected, and no file is written outside the target.
        Assert.Equal(new[] { "../evil.pdf" }, extractor.RejectedEntries);
        Assert.False(File.Exists(Path.Combine(folder, "evil.pdf")));
    }

    [Fact]
    public void AnEntryCompressedBeyondTheDefaultRatioIsRefusedAsABomb()
    {
        var folder = TestPdf.NewFolder();
        var zip = Path.Combine(folder, "bomb.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry("zeros.pdf", CompressionLevel.SmallestSize).Open())
            entry.Write(new byte[4 << 20]);
        var target = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
        var settings = new ContentSettings { SelectedFileFormats = { SupportedFileFormats.PDF } };

        var error = Assert.Throws<InvalidDataException>(() =>
            new ZipExtractor(new Progress<ProgressMessage>(), 1).ExtractZip(zip, target, settings, new WorkflowDocument("bomb.zip", zip)));
        Assert.Contains("compression ratio", error.Message);
        // The refusal leaves the target folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }
}
