/*
 * Drives the workflow repository against a real inventory database. Each test seeds process steps,
 * upserts a source and folder through InventoryStructureRepository, then imports, claims and moves
 * documents through DocumentWorkflowService and WorkflowDocumentRepository. Every test opens its
 * own database from TestDatabase.NewConnectionString. It adds the ProcessStepDefinition rows
 * before any import, because imports and transitions refer to steps by StepName.
 */
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Services;
using Brateria.Enterprise.Repository.Workflows;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class InventoryRepositoryTests
{
    [Fact]
    public async Task ImportedDocumentsAreClaimedOnceAndMovedToTheNextStep()
    {
        await using var db = InventoryDatabase.Create(TestDatabase.NewConnectionString("inventory"));
        db.ProcessStepDefinitions.AddRange(
            new ProcessStepDefinition { StepName = "Import", IsActive = true, SortOrder = 1 },
            new ProcessStepDefinition { StepName = "Ocr", IsActive = true, SortOrder = 2 });
        await db.SaveChangesAsync();
        var structure = new InventoryStructureRepository(db);
        var source = await structure.UpsertSourceAsync(new InventorySourceUpsertRow
        {
            SourceType = InventorySourceType.FileSystem, SourceIdentifier = "/data/in", Name = "in", Location = "/data/in",
        });
        var folder = await structure.UpsertFolderAsync(new DocumentFolderUpsertRow { InventorySourceId = source.Id, RelativePath = "sub" });
        var repository = new WorkflowDocumentRepository(db, NullLogger<WorkflowDocumentRepository>.Instance);
        var service = new DocumentWorkflowService(repository);
        // Five rows share one source and folder, with item ids item1 to item5 and file sizes 100
        // to 500.
        var rows = Enumerable.Range(1, 5).Select(i => new DocumentImportRow
        {
            InventorySourceId = source.Id, DocumentFolderId = folder.Id, SourceItemId = "item" + i, FileName = "doc" + i,
            Extension = "pdf", FileSize = 100 * i, DateCreated = DateTime.Now,
        }).ToList();

        Assert.Equal(5, (await service.ImportDocumentsAsync(rows, "Import", DocumentState.Ready)).InsertedCount);
        // Importing the same five rows again inserts nothing and counts all five as updates, so a
        // matching row updates the existing document instead of adding a second one.
        var again = await service.ImportDocumentsAsync(rows, "Import", DocumentState.Ready);
        Assert.Equal((0, 5), (again.InsertedCount, again.UpdatedCount));

        // The first claim takes 3 of the 5 Ready documents on Import. The second asks for 10 but
        // only the 2 unclaimed ones remain, and the two sets share no id, so a claimed document is
        // not handed out twice.
        var claimed = await repository.ClaimBatchAsync(new WorkflowClaimRequest { ProcessStepName = "Import", BatchSize = 3 });
        Assert.Equal(3, claimed.Count);
        var second = await repository.ClaimBatchAsync(new WorkflowClaimRequest { ProcessStepName = "Import", BatchSize = 10 });
        Assert.Equal(2, second.Count);
        Assert.Empty(claimed.Select(c => c.Id).Intersect(second.Select(c => c.Id)));

        // The transition expects the claimed documents in Processing on Import, the state claiming
        // leaves them in. All three match and move to Ocr as Ready.
        var moved = await service.TransitionDocumentsAsync(new WorkflowTransitionRequest
        {
            DocumentIds = claimed.Select(c => c.Id).ToArray(), ExpectedProcessStepName = "Import",
            ExpectedState = DocumentState.Processing, ToProcessStepName = "Ocr", ToState = DocumentState.Ready,
        });
        Assert.Equal(3, moved);
        // Loading Ocr/Ready returns exactly the three moved ids. The other two are still on
        // Import.
        var ocr = await repository.LoadBatchAsync(new WorkflowBatchRequest { ProcessStepName = "Ocr", State = DocumentState.Ready, BatchSize = 10 });
        Assert.Equal(claimed.Select(c => c.Id).OrderBy(i => i), ocr.Select(d => d.Id).OrderBy(i => i));
    }

    [Fact]
    public async Task ARootDocumentOfASecondSourceWithTheSameFileNameIsInsertedBesideTheFirst()
    {
        await using var db = InventoryDatabase.Create(TestDatabase.NewConnectionString("inventory"));
        db.ProcessStepDefinitions.Add(new ProcessStepDefinition { StepName = "Import", IsActive = true, SortOrder = 1 });
        await db.SaveChangesAsync();
        var structure = new InventoryStructureRepository(db);
        var service = new DocumentWorkflowService(new WorkflowDocumentRepository(db, NullLogger<WorkflowDocumentRepository>.Instance));
        // Sources a and b each import a root-level document, with no DocumentFolderId, carrying
        // the same file name and extension.
        foreach (var name in new[] { "a", "b" })
        {
            var source = await structure.UpsertSourceAsync(new InventorySourceUpsertRow
            {
                SourceType = InventorySourceType.FileSystem, SourceIdentifier = "/data/" + name, Name = name, Location = "/data/" + name,
            });
            var row = new DocumentImportRow { InventorySourceId = source.Id, FileName = "letter", Extension = "pdf", FileSize = 100, DateCreated = DateTime.Now };
            // Each import inserts one row, so the second source's letter is not matched against
            // the first source's.
            Assert.Equal(1, (await service.ImportDocumentsAsync([row], "Import", DocumentState.Ready)).InsertedCount);
        }

        // Two distinct source ids among the documents show that both rows exist side by side.
        Assert.Equal(2, db.Documents.Select(d => d.InventorySourceId).Distinct().Count());
    }
}
