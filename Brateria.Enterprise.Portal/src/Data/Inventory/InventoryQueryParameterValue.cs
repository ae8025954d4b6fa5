/*
 * Holds one named query parameter with its value and optional Npgsql type.
 */
using NpgsqlTypes;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryQueryParameterValue
{
    public string Name { get; init; } = string.Empty;
    public object? Value { get; init; }
    public NpgsqlDbType? DbType { get; init; }
}
