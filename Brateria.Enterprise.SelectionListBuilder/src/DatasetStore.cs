/*
 * Keeps a model root's labeled text datasets on disk: a copy of the process catalog, a settings
 * file, one batch folder per import under data/datasets holding a manifest and text files, and a
 * page-metadata file keyed by fingerprint. Initialize creates or checks the root,
 * ImportFromLocator runs it and then Import, and Import checks documents against the catalog and
 * existing rows before writing a new batch. ReadAll rebuilds every row from the manifests and
 * overlays the page metadata, and Snapshot checks one role's text files and hashes a stable
 * identity for them. Work on the dataset files runs under the ".datasets" lock.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brateria.Enterprise.SelectionListModel;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.SelectionListBuilder;

public static class DatasetStore
{
    /// <summary>
    /// One entry per fingerprint in page-metadata.json, holding details that arrived with a later
    /// duplicate of an already stored row; TextHash ties the entry to that row's exact text, and
    /// ReadAll throws if they differ.
    /// </summary>
    public sealed record PageMetadata(string TextHash, Dictionary<int, int> PageLengths, string GroupId, string? ExtractionProfile = null, string? WorkProcessKey = null);
    public static readonly string[] Roles = ["training", "calibration", "test"];
    /// <summary>
    /// Reserved label for documents with no catalog process; it skips the catalog check but is
    /// refused for the training role.
    /// </summary>
    public const string UnknownLabel = "__SELECTIONLIST_UNMATCHED__";
    private static string MetadataPath(string root) => Path.Combine(root, "data", "page-metadata.json");

    /// <summary>
    /// A missing metadata file reads as an empty map, so a fresh root needs no seeding.
    /// </summary>
    private static Dictionary<string, PageMetadata> Metadata(string root) =>
        File.Exists(MetadataPath(root))
            ? ModelJson.Read<Dictionary<string, PageMetadata>>(MetadataPath(root))
            : [];

    /// <summary>
    /// Uppercases the NFKC-normalized text, collapses whitespace runs to one space and trims before
    /// hashing, so "ab  c\n" and "AB c" both become "AB C" and count as the same document.
    /// </summary>
    public static string Fingerprint(string text) => ModelJson.Hash(Regex.Replace(text.Normalize(NormalizationForm.FormKC).ToUpperInvariant(), @"\s+", " ").Trim());

    public static void Initialize(string root, byte[] catalog, string textProfile)
    {
        Initialize(root, catalog, textProfile, false);
    }

    /// <summary>
    /// On an existing root the catalog bytes must hash the same as the stored catalog.json, so even
    /// reformatting the JSON counts as a change. The text profile must also match unless
    /// portableExport is set. Settings are written last on a new root, so their presence is what
    /// marks the root as initialized.
    /// </summary>
    private static void Initialize(string root, byte[] catalog, string textProfile, bool portableExport)
    {
        root = BuilderPaths.RequiredRoot(root);
        using var _ = BuilderPaths.Lock(root, ".datasets");
        var settings = Path.Combine(root, "settings.json");
        if (File.Exists(settings))
        {
            var existing = LoadSettings(root);
            if (ModelJson.Hash(File.ReadAllBytes(Path.Combine(root, "catalog.json"))) != ModelJson.Hash(catalog))
                throw new InvalidDataException("The process catalog changed. Restore catalog.json or use a separate model root for a different process catalog.");
            if (!portableExport && existing.TextProfile != textProfile)
                throw new InvalidDataException("The text extraction profile differs. Use the Designer export to import documents from another environment.");
            EnsureFolders(root);
            return;
        }
        EnsureFolders(root);
        File.WriteAllBytes(Path.Combine(root, "catalog.json"), catalog);
        BuilderPaths.AtomicWrite(settings, new BuilderSettings { TextProfile = textProfile });
    }

    private static void EnsureFolders(string root)
    {
        foreach (var role in Roles)
            Directory.CreateDirectory(Path.Combine(root, "data", "incoming", role + "_data"));
        foreach (var folder in new[] { "data/datasets", "data/iterations", "models/versions" })
            Directory.CreateDirectory(Path.Combine(root, folder));
    }

    /// <summary>
    /// Runs Initialize in portable mode, so documents from a different text profile are accepted;
    /// that profile is stored as the batch's extraction profile instead.
    /// </summary>
    public static ImportResult ImportFromLocator(string root, byte[] catalog, string textProfile, string role, IEnumerable<ImportDocument> documents, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(textProfile))
            throw new InvalidDataException("Text extraction profile is required.");
        // The ".operation" lock is held for the whole call, while Initialize and Import each take
        // and release ".datasets" on their own.
        using var _ = BuilderPaths.Lock(root, ".operation");
        ct.ThrowIfCancellationRequested();
        Initialize(root, catalog, textProfile, true);
        var result = Import(root, role, documents, ct, textProfile);
        // ImportTextProfile is updated only for training imports that stored or matched at least
        // one document.
        if (role == "training" && (result.Imported > 0 || result.Duplicates > 0))
        {
            var settings = LoadSettings(root);
            settings.ImportTextProfile = textProfile;
            BuilderPaths.AtomicWrite(Path.Combine(root, "settings.json"), settings);
        }
        return result;
    }

    public static BuilderSettings LoadSettings(string root)
    {
        var settings = ModelJson.Read<BuilderSettings>(Path.Combine(root, "settings.json"));
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// Manifests are read in ordinal folder-name order, giving a fixed row order for a given set of
    /// batches.
    /// </summary>
    public static List<DatasetRow> ReadAll(string root)
    {
        var result = new List<DatasetRow>();
        var datasets = Path.Combine(root, "data", "datasets");
        if (!Directory.Exists(datasets)) return result;
        var profile = LoadSettings(root).TextProfile;
        var catalogHash = ModelJson.Hash(File.ReadAllBytes(Path.Combine(root, "catalog.json")));
        foreach (var folder in Directory.GetDirectories(datasets).Order(StringComparer.Ordinal))
        {
            var batch = ModelJson.Read<DatasetBatch>(Path.Combine(folder, "manifest.json"));
            // Any one manifest with a different schema, text profile or catalog hash fails the
            // whole read rather than being skipped.
            if (batch.Schema != 1 || batch.TextProfile != profile || batch.CatalogHash != catalogHash)
                throw new InvalidDataException("Dataset manifest does not match this model root.");
            foreach (var row in batch.Rows)
            {
                row.TextPath = BuilderPaths.Inside(folder, row.TextPath);
                // Manifests without an extraction profile fall back to the batch's text profile.
                row.ExtractionProfile = batch.ExtractionProfile ?? batch.TextProfile;
                result.Add(row);
            }
        }
        // Metadata entries replace PageLengths and GroupId outright, but only replace
        // ExtractionProfile and WorkProcessKey when the entry holds a value.
        var metadata = Metadata(root);
        foreach (var row in result)
            if (metadata.TryGetValue(row.Fingerprint, out var values))
            {
                if (values.TextHash != row.TextHash) throw new InvalidDataException("DATASET_PAGE_METADATA_MISMATCH");
                row.PageLengths = values.PageLengths;
                row.GroupId = values.GroupId;
                row.ExtractionProfile = values.ExtractionProfile ?? row.ExtractionProfile;
                row.WorkProcessKey = values.WorkProcessKey ?? row.WorkProcessKey;
            }
        return result;
    }

    /// <summary>
    /// Validates every document before anything is written and detects duplicates by fingerprint,
    /// both against stored rows and within this call. New documents go into a single batch, while
    /// details from duplicates of stored rows go into page metadata. Existing rows are unique by
    /// fingerprint because duplicates never get a new row.
    /// </summary>
    public static ImportResult Import(string root, string role, IEnumerable<ImportDocument> documents, CancellationToken ct = default, string? extractionProfile = null)
    {
        if (!Roles.Contains(role)) throw new ArgumentException("Invalid dataset role.");
        using var _ = BuilderPaths.Lock(root, ".datasets");
        var settings = LoadSettings(root);
        using var catalogDocument = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "catalog.json")));
        // Process keys are read from the raw catalog JSON with case-insensitive property names;
        // First throws if "processes" or a "processKey" is absent.
        var processes = catalogDocument.RootElement.EnumerateObject().First(p => p.Name.Equals("processes", StringComparison.OrdinalIgnoreCase)).Value
            .EnumerateArray().Select(p => p.EnumerateObject().First(v => v.Name.Equals("processKey", StringComparison.OrdinalIgnoreCase)).Value.GetString()!).ToHashSet(StringComparer.Ordinal);
        var existingRows = ReadAll(root);
        var catalogModel = ModelJson.Read<SelectionListCatalog>(Path.Combine(root, "catalog.json"));
        // Maps each process key to its subprocess keys; a document's WorkProcessKey must be one of
        // the subprocesses of the process in its Label.
        var workPaths = catalogModel.Processes.ToDictionary(p => p.ProcessKey, p => p.Subprocesses.Select(s => s.SubprocessKey).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
        var metadata = Metadata(root);
        var pagesChanged = false;
        var byFingerprint = existingRows.ToDictionary(r => r.Fingerprint, StringComparer.Ordinal);
        // Records which roles each group already occupies, so that a group cannot span training,
        // calibration and test.
        var groupRoles = existingRows.Where(r => !string.IsNullOrWhiteSpace(r.GroupId))
            .GroupBy(r => r.GroupId!)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Role).ToHashSet(StringComparer.Ordinal));
        var prepared = new List<(ImportDocument Document, string Fingerprint)>();
        int duplicates = 0;
        // One GUID names the incoming folder, the batch id and the final dataset folder.
        var candidateBatch = Guid.NewGuid().ToString("N");
        foreach (var document in documents)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(document.Text) || string.IsNullOrWhiteSpace(document.Label)) throw new InvalidDataException("Empty import document or label.");
            if (role == "training" && document.Label == UnknownLabel) throw new InvalidDataException("Unmatched labels cannot be trained.");
            if (!processes.Contains(document.Label) && document.Label != UnknownLabel) throw new InvalidDataException("ProcessKey is not in the model catalog: " + document.Label);
            if (!string.IsNullOrEmpty(document.WorkProcessKey) && (!workPaths.TryGetValue(document.Label, out var works) || !works.Contains(document.WorkProcessKey)))
                throw new InvalidDataException("WorkProcessKey is not in the main process: " + document.WorkProcessKey);
            var fingerprint = Fingerprint(document.Text);
            // Page numbers start at 1, and the pages joined by ModelCatalogMatcher.Text must
            // reproduce Text exactly.
            if (document.Pages is not null && (document.Pages.Keys.Any(page => page < 1) || ModelCatalogMatcher.Text(document.Pages) != document.Text))
                throw new InvalidDataException("Imported pages do not match the document text.");
            if (!string.IsNullOrWhiteSpace(document.GroupId) && groupRoles.TryGetValue(document.GroupId, out var conflictingRoles) && conflictingRoles.Any(r => r != role))
                throw new InvalidDataException("Document group occurs in another dataset role: " + document.GroupId);
            // A match is either a stored row, which has a TextHash, or a placeholder added earlier
            // in this loop, which has none; the TextHash checks below tell the two apart.
            if (byFingerprint.TryGetValue(fingerprint, out var existing))
            {
                if (existing.Role != role || existing.Label != document.Label) throw new InvalidDataException("Document overlap between roles or conflicting labels: " + document.Source);
                if (!string.IsNullOrEmpty(existing.WorkProcessKey) && !string.IsNullOrEmpty(document.WorkProcessKey) && existing.WorkProcessKey != document.WorkProcessKey)
                    throw new InvalidDataException("Conflicting work process labels for duplicate: " + document.Source);
                if (!string.IsNullOrWhiteSpace(existing.GroupId) && !string.IsNullOrWhiteSpace(document.GroupId) && existing.GroupId != document.GroupId)
                    throw new InvalidDataException("Conflicting document group for duplicate: " + document.Source);
                // Extra details for a stored row are kept in page metadata rather than in its
                // manifest, and only when the raw text hash matches as well as the fingerprint.
                if (!string.IsNullOrEmpty(existing.TextHash) && (document.Pages is not null || !string.IsNullOrWhiteSpace(document.GroupId) || extractionProfile is not null || !string.IsNullOrEmpty(document.WorkProcessKey)))
                {
                    if (ModelJson.Hash(document.Text) != existing.TextHash) throw new InvalidDataException("Re-exported normalized duplicate has different text; its page metadata cannot replace the original import: " + document.Source);
                    // Page lengths are character counts per page, falling back to the stored row's
                    // lengths when no pages are given.
                    var lengths = document.Pages?.ToDictionary(p => p.Key, p => p.Value.Length) ?? existing.PageLengths;
                    var group = string.IsNullOrWhiteSpace(document.GroupId) ? existing.GroupId : document.GroupId;
                    metadata[fingerprint] = new PageMetadata(existing.TextHash, lengths!, group!, extractionProfile ?? existing.ExtractionProfile, string.IsNullOrEmpty(document.WorkProcessKey) ? existing.WorkProcessKey : document.WorkProcessKey);
                    pagesChanged = true;
                    existing.WorkProcessKey = string.IsNullOrEmpty(document.WorkProcessKey) ? existing.WorkProcessKey : document.WorkProcessKey;
                }
                // A repeat within the same call passes its work key to the pending entry, so the
                // row written later carries it; the entry always exists because placeholders and
                // prepared entries are added together.
                if (string.IsNullOrEmpty(existing.TextHash) && !string.IsNullOrEmpty(document.WorkProcessKey))
                {
                    var index = prepared.FindIndex(p => p.Fingerprint == fingerprint);
                    prepared[index] = prepared[index] with { Document = prepared[index].Document with { WorkProcessKey = document.WorkProcessKey } };
                    existing.WorkProcessKey = document.WorkProcessKey;
                }
                // Duplicates are counted but never written again.
                duplicates++;
                continue;
            }
            if (!string.IsNullOrWhiteSpace(document.GroupId) && groupRoles.TryGetValue(document.GroupId, out conflictingRoles) && conflictingRoles.Any(r => r != role))
                throw new InvalidDataException("Document group occurs in another dataset role: " + document.GroupId);
            // Placeholder so that later documents in this call with the same fingerprint are
            // treated as duplicates.
            byFingerprint[fingerprint] = new DatasetRow { Role = role, Label = document.Label, WorkProcessKey = document.WorkProcessKey };
            // Clears leftover metadata for this fingerprint, so ReadAll does not overlay it on the
            // new row.
            if (metadata.Remove(fingerprint))
                pagesChanged = true;
            prepared.Add((document, fingerprint));
        }
        // With nothing new, no batch folder is created, but metadata from duplicates is still
        // saved and the batch id is null.
        if (prepared.Count == 0)
        {
            ct.ThrowIfCancellationRequested();
            if (pagesChanged) BuilderPaths.AtomicWrite(MetadataPath(root), metadata);
            return new ImportResult(0, duplicates, null);
        }
        // The batch is built under data/incoming and moved into data/datasets only once it is
        // complete, because ReadAll reads a manifest from every folder there.
        var candidate = Path.Combine(root, "data", "incoming", role + "_data", candidateBatch);
        Directory.CreateDirectory(candidate);
        var batch = new DatasetBatch { Id = candidateBatch, TextProfile = settings.TextProfile, ExtractionProfile = extractionProfile, CatalogHash = ModelJson.Hash(File.ReadAllBytes(Path.Combine(root, "catalog.json"))) };
        foreach (var (document, fingerprint) in prepared)
        {
            ct.ThrowIfCancellationRequested();
            // Label folders use the first 20 characters of the label hash; LabelFolders keeps the
            // label for each folder so that a collision between two labels is caught.
            var folder = "label-" + ModelJson.Hash(document.Label)[..20];
            var id = Guid.NewGuid().ToString("N");
            if (batch.LabelFolders.TryGetValue(folder, out var existingLabel) && existingLabel != document.Label) throw new InvalidDataException("Label folder hash collision.");
            var file = Path.Combine(folder, id + ".txt");
            Directory.CreateDirectory(Path.Combine(candidate, folder));
            // Text is stored as UTF-8 without a byte-order mark, and its hash goes into the row
            // for Snapshot to check later.
            File.WriteAllText(Path.Combine(candidate, file), document.Text, new UTF8Encoding(false));
            batch.LabelFolders[folder] = document.Label;
            batch.Rows.Add(new DatasetRow { Id = id, TextPath = file, TextHash = ModelJson.Hash(document.Text), Fingerprint = fingerprint, Label = document.Label, Role = role, Source = document.Source, GroupId = document.GroupId, WorkProcessKey = document.WorkProcessKey, PageLengths = document.Pages?.ToDictionary(p => p.Key, p => p.Value.Length) });
        }
        // The manifest is written after all text files, and cancellation is checked one last time
        // before the move commits the batch.
        ModelJson.Write(Path.Combine(candidate, "manifest.json"), batch);
        ct.ThrowIfCancellationRequested();
        BuilderPaths.MoveDirectory(candidate, Path.Combine(root, "data", "datasets", candidateBatch));
        if (pagesChanged) BuilderPaths.AtomicWrite(MetadataPath(root), metadata);
        return new ImportResult(prepared.Count, duplicates, candidateBatch);
    }

    /// <summary>
    /// Rows are sorted by fingerprint so the identity does not depend on folder order. Each text
    /// file is re-read and must match both its stored hash and its fingerprint.
    /// </summary>
    public static DatasetSnapshot Snapshot(string root, string role)
    {
        using var _ = BuilderPaths.Lock(root, ".datasets");
        var rows = ReadAll(root).Where(r => r.Role == role).OrderBy(r => r.Fingerprint, StringComparer.Ordinal).ToList();
        foreach (var row in rows)
        {
            var text = File.ReadAllText(row.TextPath, Encoding.UTF8);
            if (ModelJson.Hash(text) != row.TextHash || Fingerprint(text) != row.Fingerprint)
                throw new InvalidDataException("Dataset text changed after import.");
        }
        return new DatasetSnapshot(SnapshotIdentity(rows), rows);
    }

    /// <summary>
    /// Each row becomes "fingerprint\tlabel\tgroup", plus, for example, "\tpages:1:120,2:80" with
    /// pages sorted by number and "\twork:K" when a work key is set. The rows are joined with
    /// newlines and hashed, so ids, paths and sources do not affect the identity.
    /// </summary>
    internal static string SnapshotIdentity(IEnumerable<DatasetRow> rows) => ModelJson.Hash(string.Join("\n", rows.Select(r => r.Fingerprint + "\t" + r.Label + "\t" + r.GroupId + (r.PageLengths is null ? "" : "\tpages:" + string.Join(",", r.PageLengths.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value))) + (string.IsNullOrEmpty(r.WorkProcessKey) ? "" : "\twork:" + r.WorkProcessKey))));
}
