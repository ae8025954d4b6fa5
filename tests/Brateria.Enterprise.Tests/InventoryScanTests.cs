/*
 * Runs the Inventory activity end to end against a PostgreSQL inventory database and checks the
 * rows it stores. It then feeds those rows into the inventory update and the exact-match duplicate
 * rebuild. NewInventory gives each test a folder of three PDFs, one a byte copy of another, plus
 * its own database profile. Scan runs a fast inventory of that folder and fails the test with the
 * reported progress texts when Execute returns false. Results are read back through
 * InventoryDatabase on the profile's connection string.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval;
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;
using InventoryActivity = Brateria.Enterprise.Activities.Inventory.Inventory;
using RepositoryDocumentState = Brateria.Enterprise.Repository.Entities.DocumentState;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// NewInventory sets a process-wide environment variable. xUnit runs the tests of one collection
/// one after another, so classes in the environment collection never run in parallel with each
/// other.
/// </summary>
[Collection("environment")]
public class InventoryScanTests
{
    [Fact]
    public void AFastInventoryStoresEachFileOfTheFolderInTheRepository()
    {
        var (folder, database) = NewInventory();

        Assert.True(Scan(folder, database));

        using var db = InventoryDatabase.Create(database.ConnectionString);
        // Ordering by name gives copy.pdf, other.pdf, scan.pdf, which makes documents[1] the
        // other.pdf row checked below.
        var documents = db.Documents.Include(d => d.ProcessStep).OrderBy(d => d.FileName).ToList();
        Assert.Equal(new[] { "copy.pdf", "other.pdf", "scan.pdf" }, documents.Select(d => d.FileName));
        // A fast inventory files every document under the InventoryFast step as Completed.
        Assert.All(documents, d => Assert.Equal(("pdf", "InventoryFast", RepositoryDocumentState.Completed), (d.Extension, d.ProcessStep!.StepName, d.State)));
        Assert.Equal(new FileInfo(Path.Combine(folder, "other.pdf")).Length, documents[1].FileSize);
        var root = Assert.Single(db.DocumentFolders);
        // A flat scan stores only the root folder, with an empty relative path, marked Processed.
        Assert.Equal((string.Empty, DocumentFolderInventoryStatus.Processed), (root.RelativePath, root.Status));
        Assert.Equal(folder, Assert.Single(db.InventorySources).SourceIdentifier);
    }

    [Fact]
    public void ARecursiveInventoryStoresEachSubfolderBelowItsParentWithItsFiles()
    {
        var (folder, database) = NewInventory();
        // The new folder is two levels below the root. sub holds no file itself but still needs a
        // folder row to be the parent of deeper.
        var deeper = Directory.CreateDirectory(Path.Combine(folder, "sub", "deeper")).FullName;
        TestPdf.Write(Path.Combine(deeper, "note.pdf"), "three");

        Scan(folder, database, recursive: true);

        using var db = InventoryDatabase.Create(database.ConnectionString);
        var folders = db.DocumentFolders.ToDictionary(f => f.RelativePath);
        // The expected keys use a backslash between levels.
        Assert.Equal(new[] { "", "sub", @"sub\deeper" }, folders.Keys.Order());
        Assert.All(folders.Values, f => Assert.Equal(DocumentFolderInventoryStatus.Processed, f.Status));
        // deeper points at sub's id, not the root's, so the folder tree is stored level by level.
        Assert.Equal(folders["sub"].Id, folders[@"sub\deeper"].ParentDocumentFolderId);
        Assert.Equal(folders[@"sub\deeper"].Id, db.Documents.Single(d => d.FileName == "note.pdf").DocumentFolderId);
        // Four documents: the three root PDFs plus note.pdf.
        Assert.Equal(4, db.Documents.Count());
    }

    [Fact]
    public void AfterTheInventoryUpdateStoredTheHashesTheRebuildMarksTheCopyAndNotTheOtherFile()
    {
        var (folder, database) = NewInventory();
        Scan(folder, database);
        var batch = new BaseDocumentProcess();
        using (var db = InventoryDatabase.Create(database.ConnectionString))
        {
            // The import of inventory documents leaves each repository id on its workflow document.
            var type = new Brateria.Enterprise.Common.Structures.DocumentType("Unclassified");
            // Attachments are added in id order. Each carries its repository id in
            // DocumentIdExternalInt and the single Unclassified type, which the batch also lists
            // as assignable and assigned.
            foreach (var row in db.Documents.OrderBy(d => d.Id))
            {
                batch.Attachments.Add(new WorkflowDocument(row.FileName, Path.Combine(folder, row.FileName!)) { DocumentIdExternalInt = row.Id, DocumentTypes = [type] });
            }
            batch.AssignableDocumentTypes = [type];
            batch.CurrentAssignedDocumentTypes = [type];
        }
        // InventoryUpdate with UpdateHash set is what stores the hashes the final assertions read,
        // such as scan.pdf's SHA-256.
        var update = new InventorySettings { InventoryAction = InventoryActions.InventoryUpdate, Database = database };
        ((InventoryUpdateSettings)update.InventoryActionObject).UpdateHash = true;
        // The profile goes into the StoredComponents of each settings object. The rebuild settings
        // have no other field that names the database.
        update.StoredComponents.Add(database);
        Assert.True(new InventoryActivity(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, update, new FieldPopulator()));
        var rebuild = new DupRemovalSettings { DupRemovalType = DupRemovalTypes.ExactMatchInventory };
        rebuild.StoredComponents.Add(database);

        Assert.True(new DuplicateRemover(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, rebuild, new FieldPopulator()));

        using var check = InventoryDatabase.Create(database.ConnectionString);
        var documents = check.Documents.ToDictionary(d => d.FileName!);
        Assert.Equal(HashHelper.ComputeSha256(Path.Combine(folder, "scan.pdf")), documents["scan.pdf"].Hash);
        // scan.pdf and copy.pdf have identical bytes. Whichever got the lower id counts as the
        // original and the other as its duplicate, so the test orders the pair by id rather than
        // by name.
        var (first, second) = documents["scan.pdf"].Id < documents["copy.pdf"].Id ? ("scan.pdf", "copy.pdf") : ("copy.pdf", "scan.pdf");
        Assert.Equal((documents[first].Id, true), (documents[second].IsExactDuplicateOfId, documents[second].IsDuplicate));
        // The original and the unrelated other.pdf both keep no duplicate link and have
        // IsDuplicate false.
        Assert.Equal(((long?)null, (bool?)false), (documents[first].IsExactDuplicateOfId, documents[first].IsDuplicate));
        Assert.Equal(((long?)null, (bool?)false), (documents["other.pdf"].IsExactDuplicateOfId, documents["other.pdf"].IsDuplicate));
    }

    [Fact]
    public void TheInventoryRebuildRefusesAProfileThatIsNoPostgreSqlDatabase()
    {
        var rebuild = new DupRemovalSettings { DupRemovalType = DupRemovalTypes.ExactMatchInventory };
        // A SqlServer profile under the Inventory name. The rebuild refuses it at Execute with an
        // InvalidOperationException, and Validate reports the same problem as its only error.
        rebuild.StoredComponents.Add(new RelationalDatabase { Name = "Inventory", DbType = RelationalDbTypes.SqlServer });

        var error = Assert.Throws<InvalidOperationException>(() => new DuplicateRemover(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(new BaseDocumentProcess(), rebuild, new FieldPopulator()));

        Assert.Contains("requires an existing PostgreSQL Inventory database profile", error.Message);
        Assert.Equal("Duplicate removal: select an existing PostgreSQL Inventory database profile.", Assert.Single(rebuild.Validate()).ErrString);
    }

    [Fact]
    public void AFastInventoryOfAMissingRootFailsBeforeAnythingIsStored()
    {
        var (folder, database) = NewInventory();
        // InventoryDirectory exists but the fast action's RootFolder does not, so the run has to
        // stop at the root check.
        var settings = new InventorySettings { InventoryDirectory = folder, Database = database };
        ((InventoryFastSettings)settings.InventoryActionObject).RootFolder = Path.Combine(folder, "missing");
        settings.StoredComponents.Add(database);
        var messages = new Messages();

        // Execute returns false instead of throwing, reports exactly one message and leaves
        // InventorySources empty.
        Assert.False(new InventoryActivity(messages, 1, CancellationToken.None).Execute(new BaseDocumentProcess(), settings, new FieldPopulator()));

        Assert.StartsWith("Cannot access inventory root", Assert.Single(messages.Texts));
        using var db = InventoryDatabase.Create(database.ConnectionString);
        Assert.Empty(db.InventorySources);
    }

    /// <summary>A folder with a PDF, a byte copy of it and another PDF, and a PostgreSQL inventory profile of its own.</summary>
    internal static (string Folder, RelationalDatabase Database) NewInventory()
    {
        // Set before any activity runs. Because the variable is process-wide, the class belongs to
        // the environment collection.
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");
        var folder = TestPdf.NewFolder();
        // TestPdf.Write returns the path it wrote, so copy.pdf is a byte-for-byte copy of
        // scan.pdf, while other.pdf has different text.
        File.Copy(TestPdf.Write(Path.Combine(folder, "scan.pdf"), "one"), Path.Combine(folder, "copy.pdf"));
        TestPdf.Write(Path.Combine(folder, "other.pdf"), "two");
        // The tests expect this profile's database to start empty, e.g. a single InventorySources
        // row after one scan.
        var database = new RelationalDatabase
        {
            Name = "Inventory", DbType = RelationalDbTypes.PostgreSql, ConnectionString = TestDatabase.NewConnectionString("inventoryscan"),
        };
        return (folder, database);
    }

    internal static bool Scan(string folder, RelationalDatabase database, bool recursive = false)
    {
        // Without an explicit InventoryAction, InventoryActionObject is already the fast action's
        // settings, which the casts rely on. RootFolder and InventoryDirectory both point at the
        // folder.
        var settings = new InventorySettings { InventoryDirectory = folder, Database = database };
        ((InventoryFastSettings)settings.InventoryActionObject).RootFolder = folder;
        ((InventoryFastSettings)settings.InventoryActionObject).IsImportRecursive = recursive;
        settings.StoredComponents.Add(database);
        var messages = new Messages();
        var done = new InventoryActivity(messages, 1, CancellationToken.None).Execute(new BaseDocumentProcess(), settings, new FieldPopulator());
        // On failure, the progress texts become the assertion message. Whenever the method
        // returns, done is true.
        Assert.True(done, string.Join(Environment.NewLine, messages.Texts));
        return done;
    }

    /// <summary>Keeps the progress texts as they are reported, for the failure message.</summary>
    private sealed class Messages : IProgress<ProgressMessage>
    {
        public List<string> Texts { get; } = [];

        public void Report(ProgressMessage value)
        {
            // Report can be called from more than one thread, so additions are serialised on the
            // list itself.
            lock (Texts)
            {
                Texts.Add(value.Text);
            }
        }
    }
}
