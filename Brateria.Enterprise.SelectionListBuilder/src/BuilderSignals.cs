/*
 * Loads the additional-signals configuration from disk and checks it against the catalog.json in
 * the same root. Read returns the raw bytes, and Validate turns the parsed rule count, mode and
 * hash into a readable summary.
 */
namespace Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.SelectionListModel;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class BuilderSignals
{
    public static byte[] Read(string root, BuilderSettings settings)
    {
        // A rooted setting is used as is, while a relative one is resolved under root, so
        // "signals/a.json" becomes root/signals/a.json.
        string path = Path.IsPathRooted(settings.AdditionalSignalsPath) ? settings.AdditionalSignalsPath : Path.Combine(root, settings.AdditionalSignalsPath);
        if (!File.Exists(path)) throw new InvalidDataException("Select an additional-signals.json configuration before training with additional signals.");
        // The 8388608-byte cap (8 MiB) is checked before ReadAllBytes, so an oversized file is
        // rejected without loading it into memory.
        if (new FileInfo(path).Length > 8388608L) throw new InvalidDataException("Additional signals configuration exceeds 8 MB.");
        return File.ReadAllBytes(path);
    }
    public static string Validate(string root, BuilderSettings settings) { var config = new AdditionalSignals(Read(root, settings), File.ReadAllBytes(Path.Combine(root, "catalog.json"))); return $"Valid additional signals: {config.RuleCount} rules, mode {config.Mode}, SHA-256 {config.ConfigurationHash}. Changes take effect only in a newly trained or refreshed version."; }
}
