/*
 * Checks a model bundle folder against its bundle-manifest.json. The manifest must have schema
 * version 1 and list a fixed set of required files, every listed path must stay inside the folder,
 * and each file's SHA-256 must equal the hex string recorded for it. Hashing is costly, so a stamp
 * is cached per folder after success, built from the manifest text and each listed file's size and
 * last write time. A later call with an identical stamp returns at once. Failure is reported only
 * by throwing.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
namespace Brateria.Enterprise.Common;

/// <summary>
/// Validates an immutable trained-model bundle against the SHA-256 checksums
/// listed in its manifest.
/// </summary>
public static class ClassificationModelBundle
{
    /// <summary>
    /// Maps each validated folder path, ignoring case, to the stamp from its last successful
    /// validation; it is shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Verified =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Validate(string folder)
    {
        // Appending one separator lets the containment check below reject sibling folders, such as
        // .../v10 when validating .../v1.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var manifest = Path.Combine(root, "bundle-manifest.json");
        using var document = JsonDocument.Parse(File.ReadAllText(manifest));
        if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
            throw new InvalidDataException("Unsupported classification model bundle version.");

        var files = document.RootElement.GetProperty("files").EnumerateObject().ToArray();
        // Only the presence of these names is checked here, by exact match with forward slashes;
        // their hashes are verified with all other listed files below.
        foreach (var required in new[] { "benchmark-manifest.json", "review-policy.json", "tokenizer.json", "config.json", "onnx/model.onnx", "onnx/tokenizer.json", "onnx/config.json" })
        {
            if (!files.Any(file => file.Name == required)) throw new InvalidDataException($"Model bundle is missing {required}.");
        }

        // Entries that resolve outside the root, for example through ".." segments, fail before
        // any file is opened.
        var paths = files.Select(file => (File: file, Path: Path.GetFullPath(Path.Combine(root, file.Name)))).ToArray();
        if (paths.Any(file => !file.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Model bundle contains a path outside its version directory.");
        // Any change to the manifest text, or to a listed file's length or write time, alters the
        // stamp and forces a full rehash.
        var stamp = File.ReadAllText(manifest) + string.Join("|", paths.Select(file =>
        {
            var info = new FileInfo(file.Path);
            return $"{file.File.Name}:{info.Length}:{info.LastWriteTimeUtc.Ticks}";
        }));
        if (Verified.TryGetValue(root, out var verifiedStamp) && stamp == verifiedStamp) return;

        foreach (var file in paths)
        {
            using var stream = File.OpenRead(file.Path);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            // Hex is compared ignoring case, so upper- or lowercase digests in the manifest both
            // pass.
            if (!actual.Equals(file.File.Value.GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Model bundle checksum mismatch: {file.File.Name}.");
        }

        // The stamp is recomputed after hashing to catch files replaced mid-validation; in that
        // case the stale stamp is not cached.
        if (stamp != File.ReadAllText(manifest) + string.Join("|", paths.Select(file =>
        {
            var info = new FileInfo(file.Path);
            return $"{file.File.Name}:{info.Length}:{info.LastWriteTimeUtc.Ticks}";
        }))) throw new IOException("Model bundle changed during validation; retry on its new version.");
        // Once the cache holds more than 32 folders it is emptied completely, which bounds its
        // size.
        if (Verified.Count > 32) Verified.Clear();
        Verified[root] = stamp;
    }
}
