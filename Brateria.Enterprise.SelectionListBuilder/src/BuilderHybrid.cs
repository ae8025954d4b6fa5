/*
 * Prepares the inputs for training a hybrid model and derives the recipe identifier that tells one
 * training setup from another. Recipe chains hashes of the settings, the matching catalog bytes
 * and, if enabled, the additional signals, so a change to any of them gives a new identifier.
 * Prepare loads the catalog and optional signals, either from settings or from an existing version
 * folder. It checks that the catalog's process keys match the root catalog.json and copies the
 * inputs into the iteration folder. It then matches every dataset row and a set of fixed control
 * texts, writes catalog-evidence.json and an optional signal summary, and returns the resulting
 * paths.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.SelectionListBuilder;

/// <summary>
/// Paths returned by Prepare. ParityPath is only composed under the iteration folder and is not
/// written there, and AdditionalSignalsPath is null when no signals were loaded.
/// </summary>
internal sealed record HybridInput(
    string MatchingCatalogPath,
    string EvidencePath,
    string ParityPath,
    string? AdditionalSignalsPath);

internal static class BuilderHybrid
{
    /// <summary>
    /// Mixed into the recipe hash when automatic training groups are on, so editing this text
    /// changes every such recipe identifier.
    /// </summary>
    public const string GroupingAlgorithm = "training-word3-5-tfidf-complete-link-v1";

    /// <summary>
    /// A relative setting is resolved against root, and an absolute one is kept. Both are
    /// normalized with GetFullPath.
    /// </summary>
    public static string CatalogPath(string root, BuilderSettings settings)
    {
        return Path.IsPathRooted(settings.MatchingCatalogPath)
            ? Path.GetFullPath(settings.MatchingCatalogPath)
            : Path.GetFullPath(Path.Combine(root, settings.MatchingCatalogPath));
    }

    /// <summary>
    /// Each enabled stage hashes the previous value plus a fixed tag. Example: Regularization 1,
    /// TrainHybrid false and ImportTextProfile null give the plain text "svm-v1", while
    /// Regularization 0.5 gives "svm-v1:0.5", both without hashing.
    /// </summary>
    public static string Recipe(string root, BuilderSettings settings)
    {
        // Round-trip format with the invariant culture keeps the text identical across locales.
        var baseRecipe = settings.Regularization == 1
            ? "svm-v1"
            : "svm-v1:" + settings.Regularization.ToString("R", CultureInfo.InvariantCulture);
        var value = settings.TrainHybrid
            ? ModelJson.Hash(
                baseRecipe + "\ncatalog-svm-top8-logistic-v1\nbrateria-catalog-content-v1\n"
                + ModelJson.Hash(File.ReadAllBytes(CatalogPath(root, settings))))
            : baseRecipe;
        // Signals affect the recipe only when TrainHybrid is also set.
        if (settings.TrainHybrid && settings.UseAdditionalSignals)
        {
            value = ModelJson.Hash(
                value + "\nlocal-nfkc-signals-v1\n"
                + ModelJson.Hash(BuilderSignals.Read(root, settings)));
        }

        value = settings.TrainHybrid && settings.AutomaticTrainingGroups
            ? ModelJson.Hash(
                value + "\n" + GroupingAlgorithm + "\n"
                + settings.GroupingSimilarity.ToString("R", CultureInfo.InvariantCulture))
            : value;
        // The import text profile is hashed in even for non-hybrid recipes.
        return settings.ImportTextProfile is null
            ? value
            : ModelJson.Hash(value + "\n" + settings.ImportTextProfile);
    }

    /// <summary>
    /// When source is null, inputs come from settings. Otherwise they are reused from the existing
    /// version folder at source. The iteration folder must already exist for the writes below.
    /// </summary>
    public static HybridInput? Prepare(
        string root,
        BuilderSettings settings,
        DatasetSnapshot snapshot,
        string? source,
        string iteration,
        Action<string>? progress,
        CancellationToken ct)
    {
        var catalogPath = source is null ? CatalogPath(root, settings) : Path.Combine(source, "matching-catalog.json");
        if (!File.Exists(catalogPath))
        {
            throw new InvalidDataException(
                "Select a matching catalog with enriched process signals in SelectionListBuilder before training a hybrid model.");
        }

        var bytes = File.ReadAllBytes(catalogPath);
        var matcher = new ModelCatalogMatcher(bytes);
        // With a source folder, signals are read only for a schema 4 manifest, and
        // settings.UseAdditionalSignals is ignored.
        var additionalSource = source is null ? settings.UseAdditionalSignals ? BuilderSignals.Read(root, settings) : null :
            ModelJson.Read<ModelManifest>(Path.Combine(source, "manifest.json")).Schema == 4
                ? File.ReadAllBytes(Path.Combine(source, "additional-signals.json"))
                : null;
        var signals = additionalSource is null ? null : new AdditionalSignals(additionalSource, bytes);
        // Combines catalog evidence with signal matches for the same pages, leaving
        // AdditionalSignals null when no signals are loaded.
        CatalogEvidence Evidence(IReadOnlyDictionary<int, string> pages) =>
            matcher.Match(pages) with { AdditionalSignals = signals?.Match(pages) };
        using (var document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "catalog.json"))))
        {
            // Property names are matched case-insensitively. First throws if "processes" or a
            // "processKey" is missing.
            var catalogKeys = document.RootElement.EnumerateObject()
                .First(p => p.Name.Equals("processes", StringComparison.OrdinalIgnoreCase)).Value.EnumerateArray()
                .Select(p => p.EnumerateObject().First(v => v.Name.Equals("processKey", StringComparison.OrdinalIgnoreCase))
                    .Value.GetString()!).ToHashSet(StringComparer.Ordinal);
            // SetEquals ignores order and duplicates, so only the distinct key sets must agree.
            if (!catalogKeys.SetEquals(matcher.Labels))
            {
                throw new InvalidDataException("The matching catalog must contain exactly the same ProcessKeys as the model root catalog.");
            }
        }

        var copiedCatalog = Path.Combine(iteration, "matching-catalog.json");
        var evidenceOut = Path.Combine(iteration, "catalog-evidence.json");
        File.WriteAllBytes(copiedCatalog, bytes);
        var copiedSignals = signals is null ? null : Path.Combine(iteration, "additional-signals.json");
        if (copiedSignals is not null)
        {
            File.WriteAllBytes(copiedSignals, additionalSource!);
        }
        var rows = new List<object>();
        var controls = new List<object>();
        // Fixed texts matched as a single page 1 and stored as controls: empty, whitespace only,
        // mixed scripts, tab and newline, and repeated words.
        string[] fixtures = [
            "", "   ", "Subsidie aanvraag gemeente besluit bezwaar",
            "factuur betaling bedrag", "ÉÉN café İstanbul ΟΣ ΟΣΑ á 𐐀𐐨",
            "a b! x\tlang\nwoord", "herhaling herhaling herhaling"
        ];
        foreach (var fixture in fixtures)
        {
            var fixturePages = new Dictionary<int, string> { [1] = fixture };
            controls.Add(new { Text = fixture, Pages = fixturePages, evidence = Evidence(fixturePages) });
        }

        var index = 0;
        foreach (var row in snapshot.Rows)
        {
            ct.ThrowIfCancellationRequested();
            var text = File.ReadAllText(row.TextPath);
            // A hash mismatch means the text file changed since import, so the whole preparation
            // is aborted.
            if (ModelJson.Hash(text) != row.TextHash)
            {
                throw new InvalidDataException("Dataset text changed after import.");
            }

            var pages = row.ReadPages(text);
            var evidence = Evidence(pages);
            rows.Add(new { Id = row.Id, TextHash = row.TextHash, evidence });
            // The first 16 rows are also stored as controls with their full text and pages.
            if (index < 16)
            {
                controls.Add(new { Text = text, Pages = pages, evidence });
            }
            // Progress is reported every 50 rows. With 120 rows, reports appear at 50 and 100 but
            // not at 120.
            if (++index % 50 == 0)
            {
                progress?.Invoke("Catalog matching: " + index + "/" + snapshot.Rows.Count);
            }
        }

        ct.ThrowIfCancellationRequested();
        ModelJson.Write(evidenceOut, new
        {
            Schema = 1,
            Profile = "brateria-catalog-content-v1",
            CatalogHash = matcher.CatalogHash,
            AdditionalSignalHash = signals?.ConfigurationHash,
            AdditionalSignalMode = signals?.Mode,
            Rows = rows,
            Controls = controls
        });
        if (signals is not null)
        {
            // Each row is round-tripped through JSON with ModelJson.Options. This relies on those
            // options producing the names evidence, additionalSignals, hits and ruleRef.
            var all = rows
                .Select(r => JsonSerializer.SerializeToElement(r, ModelJson.Options)
                    .GetProperty("evidence").GetProperty("additionalSignals"))
                .ToArray();
            // Counts rows per rule, not hits, so a rule hit twice in one row counts once. Rules
            // with no hits in any row are absent.
            var counts = all
                .SelectMany(r => r.GetProperty("hits").EnumerateArray())
                .GroupBy(h => h.GetProperty("ruleRef").GetString()!)
                .Select(g => new
                {
                    RuleRef = g.Key,
                    Rows = all.Count(r => r.GetProperty("hits").EnumerateArray()
                        .Any(h => h.GetProperty("ruleRef").GetString() == g.Key))
                })
                .ToArray();
            ModelJson.Write(Path.Combine(iteration, "additional-signals-summary.json"), new
            {
                Profile = "local-nfkc-signals-v1",
                signals.ConfigurationHash,
                signals.Mode,
                signals.RuleCount,
                Rows = all.Length,
                RowsWithHits = all.Count(r => r.GetProperty("hits").GetArrayLength() > 0),
                Rules = counts
            });
            // The [..12] slice needs a ConfigurationHash of at least 12 characters.
            progress?.Invoke(
                $"Additional signals: {signals.RuleCount} rules, mode {signals.Mode}; snapshot {signals.ConfigurationHash[..12]}.");
        }

        return new HybridInput(copiedCatalog, evidenceOut, Path.Combine(iteration, "hybrid-parity.json"), copiedSignals);
    }
}
