/*
 * Runs the product's SQL Server statements against a PostgreSQL database of the test's own and
 * checks their effects. The statements cover a date-based purge of Processes, publication-session
 * locking per document, claiming queued files under row locks, exact-duplicate removal by hash, a
 * table preview and a view listing. The constructor seeds two Processes, seven and one month old,
 * and two Projects, then switches Global.ExecutingAssembly to Service. Dispose restores the
 * previous host, so later tests that read that global are not affected.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval;
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Metadata.Entities;
using Brateria.Enterprise.Metadata.Helpers;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Xunit;
using MetadataDbContext = Brateria.Enterprise.Metadata.DbContexts.SqlDbContext;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The SQL Server statements of the given code, sent by their own code to this machine's PostgreSQL, where the SQL Server
/// client stand-in rewrites them. Each test has a database of its own, its schema made from the EF model, and runs as the
/// Core service does (a batch takes its database settings there, and a preview reads one row).
/// </summary>
[Collection("environment")]
public class SqlServerStatementTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a new database name.
    /// </summary>
    private readonly string _connection = TestDatabase.NewConnectionString("tsql");
    private readonly ExecutingAssembly _host = Global.ExecutingAssembly;

    public SqlServerStatementTests()
    {
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");
        // The previous value is kept in _host, assigned before this line runs, and Dispose puts it
        // back.
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        using var db = new SqlDbContext { ConnString = _connection };
        // Seven months and one month back fall on either side of the purge test's six-month
        // baseline, so exactly one row qualifies.
        db.Processes.Add(new Process { StartProcessTime = DateTime.Now.AddMonths(-7), ProcessTagDescription = "old" });
        db.Processes.Add(new Process { StartProcessTime = DateTime.Now.AddMonths(-1), ProcessTagDescription = "recent" });
        db.Projects.Add(new Projects { ProjectGuid = Guid.NewGuid(), Name = "Invoices", Path = "/srv/a" });
        db.Projects.Add(new Projects { ProjectGuid = Guid.NewGuid(), Name = "Letters", Path = "/srv/b" });
        db.SaveChanges();
    }

    public void Dispose() => Global.ExecutingAssembly = _host;

    [Fact]
    public void ThePurgeDeletesTheProcessesThatStartedBeforeTheBaseline()
    {
        // ReportDataHandler.PurgeDatabase sends this statement behind its licence gate (licensed is false in this build),
        // so it is sent here as PurgeDatabase sends it, on the context ReportDataHandler makes.
        using var context = new SqlDbContext(new DbContextOptions<SqlDbContext>()) { ConnString = _connection };
        // The baseline is six months back: only the "old" process, seven months old, is at or
        // before it, so one row is deleted.
        var rows = context.Database.ExecuteSqlRaw("DELETE FROM Processes WHERE StartProcessTime <= @Baselinedate",
            new SqlParameter("@Baselinedate", DateTime.Now.AddMonths(-6)));

        Assert.Equal(1, rows);
        Assert.Equal(new[] { "recent" }, context.Processes.Select(p => p.ProcessTagDescription));
    }

    [Fact]
    public void APublicationSessionWaitsForTheLockOfItsDocumentAndThenReadsWhatTheHolderRegistered()
    {
        var batch = new BaseDocumentProcess { ProcessIdTemp = 9 };
        batch.SetDatabase(new DataBaseSettings { ConnectionString = _connection });
        var platformId = Guid.NewGuid();

        // The holder keeps the lock on document 345 of process 12 until it is disposed. A second
        // session on the same pair, opened on another task, must block.
        var holder = batch.OpenPublicationSession(12, 345);
        var waiting = Task.Run(() => batch.OpenPublicationSession(12, 345));
        // Another document has a lock of its own.
        using (var other = batch.OpenPublicationSession(12, 346))
            Assert.Null(other.ActivePublication);
        // The waiter has not finished after two seconds while the holder still has the lock open.
        Assert.False(waiting.Wait(TimeSpan.FromSeconds(2)));
        // The registration is made while the lock is still held, so the waiter, once released,
        // must see it as ActivePublication.
        holder.Register(platformId, new string('a', 64), false);
        holder.Dispose();

        Assert.True(waiting.Wait(TimeSpan.FromSeconds(10)));
        using var next = waiting.Result;
        Assert.Equal(platformId, next.ActivePublication.PlatformDocumentId);
    }

    [Fact]
    public void AClaimTakesTheSmallestQueuedFilesOfTheAskedTypesSkipsRowsAnotherClaimHoldsAndMarksThemInProgress()
    {
        // The metadata context is pointed at the same database through UseSqlServer, so its
        // statements go through the SQL Server provider.
        var options = new DbContextOptionsBuilder<MetadataDbContext>().UseSqlServer(_connection).Options;
        using (var db = new MetadataDbContext(options))
        {
            // Queued PDFs ordered by size are b (100), e (150) and a (300). d (20) is already
            // InProgress, and the ZIP is not an asked type.
            db.DocumentFiles.AddRange(
                new DocumentFile { FileName = "a.pdf", Extension = "PDF", FileSize = 300 },
                new DocumentFile { FileName = "b.pdf", Extension = "PDF", FileSize = 100 },
                new DocumentFile { FileName = "c.zip", Extension = "ZIP", FileSize = 50 },
                new DocumentFile { FileName = "d.pdf", Extension = "PDF", FileSize = 20, Status = DocumentStatus.InProgress },
                new DocumentFile { FileName = "e.pdf", Extension = "PDF", FileSize = 150 });
            db.SaveChanges();
        }
        // Another worker's claim holds e.pdf.
        using var other = new NpgsqlConnection(_connection);
        other.Open();
        using var otherClaim = other.BeginTransaction();
        // FOR UPDATE inside otherClaim, which stays open until the test ends, keeps e.pdf's row
        // locked while the claim runs.
        using (var hold = new NpgsqlCommand("SELECT 1 FROM \"DocumentFiles\" WHERE \"FileName\" = @name FOR UPDATE", other, otherClaim))
        {
            hold.Parameters.AddWithValue("name", "e.pdf");
            hold.ExecuteNonQuery();
        }

        // Two PDFs are asked for: b is the smallest, e is skipped because its row is locked, so a
        // comes next.
        var claimed = new DocumentFileClaimService(_connection).ClaimNextBatch(2, true, new List<string> { "PDF" });

        // Order() makes the check independent of the order in which ClaimNextBatch returns the
        // files.
        Assert.Equal(new[] { "a.pdf", "b.pdf" }, claimed.Select(c => c.FileName).Order());
        // The claimed a and b are now InProgress next to d.pdf, which already was; e.pdf is not
        // among them.
        using (var db = new MetadataDbContext(options))
            Assert.Equal(new[] { "a.pdf", "b.pdf", "d.pdf" },
                db.DocumentFiles.Where(f => f.Status == DocumentStatus.InProgress).Select(f => f.FileName).OrderBy(f => f));
    }

    [Fact]
    public void ExactDuplicateRemovalKeepsTheFirstReceivedDocumentOfEachHashAndRecordsTheOriginalOnTheOthers()
    {
        var documents = new[] { "first.pdf", "second.pdf", "third.pdf", "other.pdf" }
            .Select(name => new WorkflowDocument(name, "/tmp/" + name)).ToList();
        var batch = new BaseDocumentProcess();
        batch.SetDatabase(new DataBaseSettings { ConnectionString = _connection });
        batch.Attachments.AddRange(documents);
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            // The first three share hash "same" and were received a minute apart in that order, so
            // first.pdf is the earliest. other.pdf has a hash of its own.
            for (var i = 0; i < documents.Count; i++)
                db.ExtInfos.Add(new ExtInfo
                {
                    DocumentId = documents[i].DocumentId, ProcessId = 7, DocIndex = i, DateReceived = DateTime.Now.AddMinutes(i),
                    Hash = i < 3 ? "same" : "unique", FileName = documents[i].OriginalFileName,
                });
            db.SaveChanges();
        }

        new DuplicateRemover(new Progress<ProgressMessage>(), 7, CancellationToken.None)
            .Execute(batch, new DupRemovalSettings { DupRemovalType = DupRemovalTypes.ExactMatchLocal }, null);

        // second.pdf and third.pdf are removed from the batch, and the survivors keep their order.
        Assert.Equal(new[] { "first.pdf", "other.pdf" }, batch.Attachments.Select(d => d.OriginalFileName));
        using var stored = new SqlDbContext { ConnString = _connection };
        var infos = stored.ExtInfos.OrderBy(e => e.DocIndex).ToList();
        // Every row of the "same" group, the kept one too, records two duplicates; the unique hash
        // records zero.
        Assert.Equal(new int?[] { 2, 2, 2, 0 }, infos.Select(e => e.DuplicatesCount));
        // Only the removed rows point at first.pdf's DocumentId as their original.
        Assert.Equal(new Guid?[] { null, documents[0].DocumentId, documents[0].DocumentId, null }, infos.Select(e => e.OrgDocumentId));
    }

    [Fact]
    public void TheSqlServerPreviewOfADatabaseProfileReadsTheFirstRowOfItsTable()
    {
        // The profile names the Projects table with the dbo. prefix. Projects holds two seeded
        // rows, but the preview is expected to return one.
        var database = new RelationalDatabase { DbType = RelationalDbTypes.SqlServer, ConnectionString = _connection, Prefix = "dbo.", Table = "Projects" };

        var preview = database.LoadDatabasePreview();

        Assert.Equal(1, preview.Rows.Count);
        // The preview's captions come from the table's columns, so Name, a Projects column, must
        // be among them.
        Assert.Contains("Name", database.DataListPreviewCaptions);
    }

    [Fact]
    public void TheDesignersViewListReadsTheViewsOfTheDatabase()
    {
        // 014 DbTypeSqlServerViewModel (the WPF designer, not built here) lists views with this statement; no built code
        // sends it, so it is sent as the designer does, on a SqlConnection.
        using var connection = new SqlConnection(_connection);
        connection.Open();
        // The view is created in this test's own database, so sys.views must list exactly this
        // one.
        new SqlCommand("CREATE VIEW \"ActiveProjects\" AS SELECT \"Name\" FROM \"Projects\"", connection).ExecuteNonQuery();
        using var reader = new SqlCommand("SELECT NAME FROM sys.views", connection).ExecuteReader();

        Assert.True(reader.Read());
        Assert.Equal("ActiveProjects", reader.GetSqlString(0).ToString());
        Assert.False(reader.Read());
    }
}
