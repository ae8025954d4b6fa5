/*
 * Runs FileInserter against small batches and checks where it places new documents, which files it
 * refuses, and the settings it saves. The documents come from fixed files, from copies of
 * documents of a given type, or from paths held in an extraction field, and InsertLocation sets
 * where they go. Each test builds a batch with NewBatch, casts FileInsertionTypeObject to the
 * settings class of its insertion type, and runs a disposable FileInserter. Local paths taken from
 * extraction fields are allowed or refused by the FileInsertionSourceGuardOptions passed to the
 * constructor.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.FileInsertion;
using Brateria.Enterprise.Activities.FileInsertion.Settings;
using Brateria.Enterprise.Activities.FileInsertion.Settings.FileInsertionType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class FileInsertionTests
{
    [Fact]
    public void AFixedFileIsCopiedIntoTheBatchAsTheFirstDocument()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf");
        var cover = TestPdf.Write(Path.Combine(folder, "cover.pdf"), "cover");
        // With no FileInsertionType set, FileInsertionTypeObject is a FileInsertionTypeFixed, as
        // the cast on the next line relies on.
        var settings = new FileInsertionSettings { InsertLocation = InsertLocations.StartBatch };
        ((FileInsertionTypeFixed)settings.FileInsertionTypeObject).Files.Add(cover);

        using var inserter = new FileInserter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None);
        // Execute returns true when the insertion succeeds.
        Assert.True(inserter.Execute(batch, settings, new FieldPopulator()));

        Assert.Equal(new[] { "cover.pdf", "scan.pdf" }, batch.Attachments.Select(d => d.OriginalFileName));
        var inserted = batch.Attachments[0];
        Assert.Equal(OriginTypes.InsertedFile, inserted.OriginType);
        // The copy is stored in InsertedFilesFolder under its index, 0.pdf, keeping the original
        // name only as OriginalFileName.
        Assert.Equal(Path.Combine(batch.InsertedFilesFolder, "0.pdf"), inserted.Media[0].FileName);
        // The stored copy must have the same bytes as the source file.
        Assert.Equal(File.ReadAllBytes(cover), File.ReadAllBytes(inserted.Media[0].FileName));
    }

    [Fact]
    public void BeforeEveryDocumentEachDocumentGetsItsOwnCopyOfTheFile()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf", "letter.pdf");
        var settings = new FileInsertionSettings { InsertLocation = InsertLocations.BeforeEveryDoc };
        ((FileInsertionTypeFixed)settings.FileInsertionTypeObject).Files.Add(TestPdf.Write(Path.Combine(folder, "cover.pdf"), "cover"));

        using var inserter = new FileInserter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None);
        inserter.Execute(batch, settings, new FieldPopulator());

        // The cover is inserted before each of the two documents.
        Assert.Equal(new[] { "cover.pdf", "scan.pdf", "cover.pdf", "letter.pdf" }, batch.Attachments.Select(d => d.OriginalFileName));
        // Each insertion is its own WorkflowDocument object, not one instance added twice.
        Assert.NotSame(batch.Attachments[0], batch.Attachments[2]);
    }

    [Fact]
    public void AFixedFileWithAnExtensionThatIsNoDocumentIsRefused()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf");
        var script = Path.Combine(folder, "run.sh");
        File.WriteAllText(script, "echo");
        var settings = new FileInsertionSettings();
        ((FileInsertionTypeFixed)settings.FileInsertionTypeObject).Files.Add(script);

        using var inserter = new FileInserter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None);
        // run.sh is not a document type, so Execute throws InvalidOperationException naming the
        // unsupported extension.
        var error = Assert.Throws<InvalidOperationException>(() => inserter.Execute(batch, settings, new FieldPopulator()));

        Assert.Contains("unsupported file extension", error.Message);
        // The refused insertion leaves the batch with only its original document.
        Assert.Equal(new[] { "scan.pdf" }, batch.Attachments.Select(d => d.OriginalFileName));
    }

    [Fact]
    public void DuplicatingInsertsACopyOfEachDocumentOfTheTypeAfterTheLastDocument()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "1_scan.pdf");
        var settings = new FileInsertionSettings { FileInsertionType = FileInsertionTypes.Duplicate, InsertLocation = InsertLocations.End };
        ((FileInsertionTypeDuplicate)settings.FileInsertionTypeObject).DocumentTypeName = "unclassified";

        using var inserter = new FileInserter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None);
        inserter.Execute(batch, settings, new FieldPopulator());

        Assert.Equal(2, batch.Attachments.Count);
        Assert.Equal(OriginTypes.DuplicatedFile, batch.Attachments[1].OriginType);
        Assert.NotEqual(OriginTypes.DuplicatedFile, batch.Attachments[0].OriginType);
        // The file is renamed with "_dup" on disk and both documents follow it.
        var renamed = Path.Combine(folder, "1_scan_dup.pdf");
        Assert.True(File.Exists(renamed));
        // The original and the copy both point to the renamed file, and the old path is no longer
        // used.
        Assert.All(batch.Attachments, d => Assert.Equal(renamed, d.Media[0].FileName));
    }

    [Fact]
    public void ALocalPathFromAnExtractionFieldIsInsertedOnlyWhenAllowedBelowAConfiguredRoot()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf");
        var attachment = TestPdf.Write(Path.Combine(folder, "attachment.pdf"), "attachment");
        // The field stores the full local path of an existing PDF as its value.
        batch.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = new ExtractionField { Name = "Attachments" }, Value = attachment });
        var settings = new FileInsertionSettings { FileInsertionType = FileInsertionTypes.ExtractionField, InsertLocation = InsertLocations.EndBatch };
        ((FileInsertionTypeField)settings.FileInsertionTypeObject).ExtractionFieldName = "attachments";

        using (var byDefault = new FileInserter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None))
        {
            // Without guard options, local paths from extraction fields are refused.
            Assert.Contains("extraction fields are disabled", Assert.Throws<InvalidOperationException>(() => byDefault.Execute(batch, settings, new FieldPopulator())).Message);
        }
        var otherRoot = new FileInsertionSourceGuardOptions { AllowLocalPathsFromExtractionFields = true, AllowedLocalRoots = [Path.Combine(folder, "I")] };
        using (var outside = new FileInserter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None, new HttpClient(), otherRoot))
        {
            Assert.Contains("outside the configured allowed roots", Assert.Throws<InvalidOperationException>(() => outside.Execute(batch, settings, new FieldPopulator())).Message);
        }
        // With the batch folder itself as the root, the path is accepted.
        var allowed = new FileInsertionSourceGuardOptions { AllowLocalPathsFromExtractionFields = true, AllowedLocalRoots = [folder] };
        using var inserter = new FileInserter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None, new HttpClient(), allowed);
        inserter.Execute(batch, settings, new FieldPopulator());

        // EndBatch appends the attachment after the existing scan.
        Assert.Equal(new[] { "scan.pdf", "attachment.pdf" }, batch.Attachments.Select(d => d.OriginalFileName));
    }

    [Fact]
    public void TheContentSettingsOfAProfileAreSavedAndLoadedWithIt()
    {
        var settings = new FileInsertionSettings();
        settings.ContentSettings.ZipFileHandling = Brateria.Enterprise.Common.Interfaces.ZipFileHandling.Recursive;
        // Ignored formats are regular expressions matched against file names.
        settings.ContentSettings.IgnoredFileFormats.Add(@".*\.tmp");

        var loaded = (FileInsertionSettings)new FileInsertionSettings().LoadFromXml(settings.SaveToXml(new System.Xml.XmlDocument()), false);

        Assert.Equal(Brateria.Enterprise.Common.Interfaces.ZipFileHandling.Recursive, loaded.ContentSettings.ZipFileHandling);
        // "scan.TMP" must match the lowercase pattern after loading, so both the list and the case
        // handling survive the round trip.
        Assert.True(loaded.ContentSettings.IsIgnoredFileFormat("scan.TMP"));
    }

    private static BaseDocumentProcess NewBatch(string folder, params string[] names)
    {
        var batch = GeneralExportTests.NewBatch(folder, names);
        batch.InsertedFilesFolder = Directory.CreateDirectory(Path.Combine(folder, "I")).FullName;
        return batch;
    }
}
