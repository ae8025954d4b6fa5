/*
 * Settings for inventory queries: managed storage roots (empty by default), a batch size and a
 * command timeout in seconds.
 */
using System.Data.Common;
using Npgsql;

namespace Brateria.Enterprise.Repository.Workflows;

public sealed class InventoryQueryOptions
{
    public string[] ManagedStorageRoots { get; set; } = Array.Empty<string>();
    public int BatchSize { get; set; } = 1000;
    public int CommandTimeoutSeconds { get; set; } = 120;
}
