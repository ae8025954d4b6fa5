using Brateria.Enterprise.Activities.Archive;
using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// Archive tests: the imported original and the exported document go to separate folders, a failed
/// batch goes to the error archive, and the archive folder is checked before it is used.
/// </summary>
public class ArchiveTests
{
    [Fact]
    public void TheImportedOriginalAndTheExportedDocumentAreCopiedToTheirArchiveFolders()
    {
        var folder = TestPdf.NewFolder();
        var batch = GeneralExportTests.NewBatch(folder, "scan.pdf");
        var original = Path.Combine(folder, "in.eml");
        File.WriteAllText(original, "From: a@b.c\r\n\r\nbody");
        batch.OriginalImportedFiles.Add(new WorkflowDocument("in.eml", original));
        var settings = new ArchiveSettingsImported
        {
            ArchiveOriginalSettings = { Save = true, ArchiveFolder = Path.Combine(folder, "archive", "originals"), FileNamePrefix = "P1" },
            ArchiveExportedSettings = { Save = true, ArchiveFolder = Path.Combine(folder, "archive", "exported"), CreateTrigger = true, TriggerExtension = "rdy" },
        };

        // A single Execute call writes both archives and must return true. The exported settings
        // also ask for a trigger file.
        Assert.True(new Archiver(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None).Execute(batch, settings, new FieldPopulator()));

        // The prefix is joined to the imported name with an underscore: "P1" and "in.eml" give
        // "P1_in.eml".
        var archivedOriginal = Path.Combine(folder, "archive", "originals", "P1_in.eml");
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(archivedOriginal));
        // No prefix is set for the exported archive, so the scan keeps its own file name.
        var archivedScan = Path.Combine(folder, "archive", "exported", "scan.pdf");
        Assert.Equal(File.ReadAllBytes(batch.Attachments[0].Media[0].FileName), File.ReadAllBytes(archivedScan));
        // The trigger file is the archived name plus "." plus TriggerExtension, here
        // "scan.pdf.rdy".
        Assert.True(File.Exists(archivedScan + ".rdy"));
        // The archived names are what {CEArchiveNameOriginals} / {CEArchiveNameExported} give later steps.
        Assert.Equal(archivedOriginal, new FieldPopulator().ConvertText("{CEArchiveNameOriginals}", batch));
        Assert.Equal(archivedScan, new FieldPopulator().ConvertText("{CEArchiveNameExported}", batch));
    }

    [Fact]
    public void ABatchThatEndedInErrorHasItsDocumentsCopiedToTheErrorArchive()
    {
        var folder = TestPdf.NewFolder();
        var batch = GeneralExportTests.NewBatch(folder, "scan.pdf", "letter.pdf");
        var settings = new ArchiveSettingsError { ArchiveErrorDocumentsSettings = { Save = true, ArchiveFolder = Path.Combine(folder, "errors"), FileNamePrefix = "E" } };

        // ArchiveMessageError takes its FieldPopulator from the FieldPop property rather than from
        // an argument.
        new Archiver(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None) { FieldPop = new FieldPopulator() }.ArchiveMessageError(batch, settings);

        // Order() makes the check independent of the order in which the directory lists its files.
        Assert.Equal(new[] { "E_letter.pdf", "E_scan.pdf" }, Directory.GetFiles(Path.Combine(folder, "errors")).Select(Path.GetFileName).Order());
        // The folder is deleted first so that its absence afterwards shows a default setting wrote
        // nothing.
        settings.IsDefault = true;
        Directory.Delete(Path.Combine(folder, "errors"), true);
        new Archiver(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None) { FieldPop = new FieldPopulator() }.ArchiveMessageError(batch, settings);
        Assert.False(Directory.Exists(Path.Combine(folder, "errors")));
    }

    [Fact]
    public void AFieldInTheArchiveFolderNamesASubfolderBelowTheStaticRoot()
    {
        var folder = TestPdf.NewFolder();
        var batch = GeneralExportTests.NewBatch(folder, "scan.pdf");
        // The field expands to the file name without its extension, "scan.pdf" giving "scan",
        // below the static root.
        var settings = new ArchiveTypeSettings { ArchiveFolder = Path.Combine(folder, "archive", "{CEOriginalFileNameNoExtension}") };

        Assert.Equal(Path.Combine(folder, "archive", "scan"), ArchivePathResolver.Resolve(settings, new FieldPopulator(), batch));
    }

    [Fact]
    public void AnArchiveFolderIsRefusedWhenItStartsWithAFieldOrAFieldLeadsOutOfItsRoot()
    {
        var folder = TestPdf.NewFolder();
        var batch = GeneralExportTests.NewBatch(folder, "scan.pdf");

        var leading = new ArchiveTypeSettings { ArchiveFolder = Path.Combine("{CEOriginalFileNameNoExtension}", "archive") };
        Assert.Contains("starts with a dynamic field", Assert.ThrowsAny<Exception>(() => ArchivePathResolver.Resolve(leading, new FieldPopulator(), batch)).Message);
        // The flag allows a leading field, so the same path then resolves to "scan/archive".
        leading.AllowUnsafeDynamicArchivePath = true;
        Assert.Equal(Path.Combine("scan", "archive"), ArchivePathResolver.Resolve(leading, new FieldPopulator(), batch));
        // An original name of ".." would make the expanded folder climb out of "archive".
        batch.Attachments[0].OriginalFileName = "..";
        var escaping = new ArchiveTypeSettings { ArchiveFolder = Path.Combine(folder, "archive", "{CEOriginalFileName}") };
        Assert.Contains("outside its archive root", Assert.ThrowsAny<Exception>(() => ArchivePathResolver.Resolve(escaping, new FieldPopulator(), batch)).Message);
    }
}
