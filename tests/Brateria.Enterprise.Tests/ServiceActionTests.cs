/*
 * Tests that the service-action orchestrator turns pending start and stop flags on one host's
 * Services rows into calls on an IServiceController, then clears those flags in the database.
 * RecordingController logs each call as text and can be told to fail starts. Seed writes rows into
 * a fresh PostgreSQL database and returns its connection string. Rows reads the rows back ordered
 * by ServiceIndex, so the assertions can index them by position.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Monitor.ServiceManagement;
using Brateria.Enterprise.Structures.DbContexts;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ServiceActionTests
{
    /// <summary>
    /// Records each start, stop and abort as "verb svcN", where N is the row's ServiceIndex, so a
    /// test can compare the calls as plain strings. IsServiceRunningAsync always reports false.
    /// </summary>
    internal sealed class RecordingController : IServiceController
    {
        public List<string> Calls { get; } = new();
        public bool FailStart { get; init; }

        public string GetServiceName(Services service) => "svc" + service.ServiceIndex;

        public Task StartServiceAsync(Services service)
        {
            Calls.Add("start " + GetServiceName(service));
            // With FailStart set, the call is still recorded and the returned task then faults.
            // The second test relies on this to reach the orchestrator's failure path.
            return FailStart ? Task.FromException(new InvalidOperationException("unit not found")) : Task.CompletedTask;
        }

        public Task StopServiceAsync(Services service)
        {
            Calls.Add("stop " + GetServiceName(service));
            return Task.CompletedTask;
        }

        public Task AbortServiceAsync(Services service)
        {
            Calls.Add("abort " + GetServiceName(service));
            return Task.CompletedTask;
        }

        public Task<bool> IsServiceRunningAsync(Services service) => Task.FromResult(false);
    }

    private static string Seed(params Services[] rows)
    {
        var connection = TestDatabase.NewConnectionString("monitor");
        using var db = new SqlDbContext { ConnString = connection };
        db.Services.AddRange(rows);
        db.SaveChanges();
        return connection;
    }

    private static List<Services> Rows(string connection)
    {
        using var db = new SqlDbContext { ConnString = connection };
        return db.Services.OrderBy(s => s.ServiceIndex).ToList();
    }

    [Fact]
    public async Task PendingStartAndStopReachTheControllerAndAreCleared()
    {
        // Only the two host1 rows are due: index 1 should be started and index 2 stopped. The
        // pending row of host "other" must stay untouched.
        var connection = Seed(
            new Services { HostName = "host1", ServiceIndex = 1, IsStartPending = true, State = ServiceStates.Stopped },
            new Services { HostName = "host1", ServiceIndex = 2, IsStopPending = true, State = ServiceStates.Started },
            new Services { HostName = "other", ServiceIndex = 3, IsStartPending = true, State = ServiceStates.Stopped });
        var controller = new RecordingController();

        await new ServiceActionOrchestrator(new ServiceActionRepository(connection), controller, null)
            .CheckAndExecuteServiceActionsAsync("host1");

        // The calls are sorted before comparing, so the test does not depend on the order in which
        // the orchestrator runs the actions.
        Assert.Equal(new[] { "start svc1", "stop svc2" }, controller.Calls.OrderBy(c => c));
        // Rows come back ordered by ServiceIndex, so rows[0] to rows[2] are indexes 1 to 3.
        var rows = Rows(connection);
        Assert.False(rows[0].IsStartPending);
        Assert.Equal(ServiceStates.Started, rows[0].State);
        Assert.False(rows[1].IsStopPending);
        Assert.Equal(ServiceStates.Stopped, rows[1].State);
        Assert.True(rows[2].IsStartPending);
    }

    [Fact]
    public async Task AFailedActionIsClearedButLeavesTheState()
    {
        var connection = Seed(new Services { HostName = "host1", ServiceIndex = 1, IsStartPending = true, State = ServiceStates.Stopped });

        await new ServiceActionOrchestrator(new ServiceActionRepository(connection), new RecordingController { FailStart = true }, null)
            .CheckAndExecuteServiceActionsAsync("host1");

        var row = Assert.Single(Rows(connection));
        // The flag is cleared even though the controller threw, while State keeps its seeded
        // Stopped value.
        Assert.False(row.IsStartPending);
        Assert.Equal(ServiceStates.Stopped, row.State);
    }
}
