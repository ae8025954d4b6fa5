namespace Brateria.Enterprise.Tests;

/// <summary>
/// A database of its own for each test on this machine's PostgreSQL (.ci/run starts it and sets the password). The server is
/// taken from BRATERIA_TEST_POSTGRES; the database is created on first use.
/// </summary>
internal static class TestDatabase
{
    private static readonly string Server = Environment.GetEnvironmentVariable("BRATERIA_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=pw";

    public static string NewConnectionString(string purpose) =>
        $"{Server};Database=brateria_test_{purpose}_{Guid.NewGuid():N}";
}
