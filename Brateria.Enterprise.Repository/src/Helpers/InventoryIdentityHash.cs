using Brateria.Enterprise.Repository.Entities;
using System.Security.Cryptography;
using System.Text;

namespace Brateria.Enterprise.Repository.Helpers;

/// <summary>
/// SHA-256 helpers for inventory identity columns. A path that becomes identity data
/// must be normalised before it is hashed.
/// </summary>
public static class InventoryIdentityHash
{
    public static byte[] Compute(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // The value is trimmed first, so " a " and "a" hash the same.
        return SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim()));
    }

    public static byte[] ComputeSource(InventorySourceType sourceType, string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        // Filesystem identifiers are upper-cased but not trimmed; other sources are trimmed but
        // keep their case. Changing either rule changes every stored hash.
        var normalized = sourceType == InventorySourceType.FileSystem
            ? identifier : identifier.Trim();
        if (sourceType == InventorySourceType.FileSystem)
            normalized = normalized.ToUpperInvariant();
        return SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
    }
}
