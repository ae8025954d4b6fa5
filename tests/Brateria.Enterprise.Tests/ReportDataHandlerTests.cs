/*
 * Checks ReportDataHandler against a new database for each test. It covers the state written to
 * the active service row, the activity and process state left on a process when a step ends, and
 * the monitor step recorded for a user's state change. Each test seeds rows with a SqlDbContext,
 * calls the handler with a DataBaseSettings holding the same connection string, and reads the rows
 * back through a new context.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using Xunit;

namespace Brateria.Enterprise.Tests;

[Collection("environment")]
public class ReportDataHandlerTests
{
    [Fact]
    public void UpdateServiceStateWritesTheStateOfTheActiveServiceRow()
    {
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");
        var connection = TestDatabase.NewConnectionString("report");
        var row = new Services(ServiceTypes.Process) { ServerGuid = Guid.NewGuid(), HostName = "host1", ServiceIndex = 1, State = ServiceStates.Stopped };
        using (var db = new SqlDbContext { ConnString = connection })
        {
            db.Services.Add(row);
            db.SaveChanges();
        }
        // The handler finds the row to update through Global.ActiveServiceId, so it must hold the
        // seeded row's id.
        Global.ActiveServiceId = row.Id;
        // One second before now, so a LastMonitorUpdated written within the same second still
        // passes the >= check.
        var before = DateTime.Now.AddSeconds(-1);

        new ReportDataHandler().UpdateServiceState(new DataBaseSettings { ConnectionString = connection }, ServiceStates.Started);

        using (var db = new SqlDbContext { ConnString = connection })
        {
            var stored = db.Services.Single(s => s.Id == row.Id);
            Assert.Equal(ServiceStates.Started, stored.State);
            Assert.True(stored.LastMonitorUpdated >= before, stored.LastMonitorUpdated.ToString());
        }
    }

    [Fact]
    public void EndingAStepKeepsAStoredBatchSuspendedAndMovesAPauseAfterATimeOutIntoItsProcessState()
    {
        var connection = TestDatabase.NewConnectionString("reportpause");
        int id;
        using (var db = new SqlDbContext { ConnString = connection })
        {
            var process = new Process { ProcessState = ProcessStates.ImportPending };
            db.Processes.Add(process);
            db.ProcessSteps.Add(new ProcessStep { Process = process, ActivityType = ActivityTypes.Import, State = ActivityStates.Processing });
            db.SaveChanges();
            id = process.Id;
        }

        (ActivityStates, ProcessStates) End(ActivityStates procState)
        {
            // A batch with only the process id and a process state is enough for the handler; End
            // returns the stored row's states after each call.
            var batch = new BaseDocumentProcess { EntityProcess = new Process { Id = id, ProcessState = ProcessStates.ImportPending } };
            // The step always ends Completed here; only the procState argument differs between the
            // two calls.
            new ReportDataHandler().LogEndProcessStep(null, new DataBaseSettings { ConnectionString = connection }, batch, ActivityStates.Completed, procState, "");
            using var db = new SqlDbContext { ConnString = connection };
            var stored = db.Processes.Single(p => p.Id == id);
            return (stored.ActivityState, stored.ProcessState);
        }

        // A batch the import only stores (no pending batches processed) waits Suspended for the next poll.
        Assert.Equal((ActivityStates.Suspended, ProcessStates.ImportPending), End(ActivityStates.Suspended));
        // PauseTimeOut moves the pause into the process state: the process becomes Paused and its
        // activity state Ready.
        Assert.Equal((ActivityStates.Ready, ProcessStates.Paused), End(ActivityStates.PauseTimeOut));
    }

    [Fact]
    public void AStateChangeByAUserWithoutAPriorityIsRecordedAsAMonitorStep()
    {
        var connection = TestDatabase.NewConnectionString("reportstate");
        // The same time is stored as LastUpdateTime and passed as the read time to
        // UpdateStateChanged.
        var read = new DateTime(2026, 3, 2, 10, 0, 0);
        int id;
        using (var db = new SqlDbContext { ConnString = connection })
        {
            var process = new Process { ProcessState = ProcessStates.WorkflowPending, ActivityState = ActivityStates.Ready, LastUpdateTime = read };
            db.Processes.Add(process);
            db.ProcessSteps.Add(new ProcessStep { Process = process, ActivityId = new Guid("33333333-3333-3333-3333-333333333333"), ActivityType = ActivityTypes.Import, State = ActivityStates.Completed, DocCountEnd = 3 });
            db.SaveChanges();
            // The later step, whose activity id sorts below the import's: the monitor step carries on its counts.
            db.ProcessSteps.Add(new ProcessStep { Process = process, ActivityId = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), ActivityType = ActivityTypes.Separation, State = ActivityStates.Completed, DocCountStart = 3, DocCountEnd = 2, DocCountErrEnd = 1 });
            db.SaveChanges();
            id = process.Id;
        }

        // The call must report success for the monitor step to be asserted below.
        Assert.True(new ReportDataHandler().UpdateStateChanged(null, new DataBaseSettings { ConnectionString = connection }, id,
            ActivityStates.Reserved, 0, 0, read, read.AddMinutes(1), false, "Changed state from Ready to Reserved", "alice"));

        using (var db = new SqlDbContext { ConnString = connection })
        {
            var monitor = Assert.Single(db.ProcessSteps.Where(s => s.Process.Id == id && s.ActivityType == ActivityTypes.ModuleMonitor).ToList());
            // The counts 2 and 1 come from the separation step's DocCountEnd and DocCountErrEnd,
            // not from the import step's 3.
            Assert.Equal(("alice", "Changed state from Ready to Reserved", 2, 1), (monitor.User, monitor.Note, monitor.DocCountEnd, monitor.DocCountErrEnd));
        }
    }
}
