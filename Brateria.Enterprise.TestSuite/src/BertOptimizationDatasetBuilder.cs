/*
 * Splits normalized OCR documents into development, final-test and incoming partitions per label,
 * after removing documents that overlap legacy data and collapsing duplicates, then fingerprints
 * the result. Build drops blank text, then excludes any document whose file hash or content id
 * matches legacy data, or whose SimHash is near a legacy one. It then collapses exact duplicates
 * by content id and clusters near duplicates with bucketed SimHash comparison and a union-find.
 * Duplicate groups whose labels disagree are dropped entirely and recorded as conflicts. Survivors
 * are assigned roles by sorted position, and a SHA-256 over a canonical payload identifies the
 * manifest.
 */
using Brateria.Enterprise.ClassBuilderBert;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Brateria.Enterprise.TestSuite;

/// <summary>Creates leakage-aware incoming, development and strict final-test partitions.</summary>
public static class BertOptimizationDatasetBuilder
{
    /// <summary>Dataset serialization schema.</summary>
    public const int CurrentSchemaVersion = 3;

    /// <summary>Builds the immutable partition from normalized OCR.</summary>
    public static BertOptimizationDatasetManifest Build(
        IReadOnlyList<BenchmarkOcrDocument> source,
        IReadOnlyCollection<string> legacyFileHashes,
        IReadOnlyList<string> catalogLabels,
        BertOptimizationBenchmarkDefinition definition,
        IReadOnlyList<BenchmarkOcrDocument>? legacyDocuments = null,
        int preExcludedLegacyDocuments = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(catalogLabels);
        ArgumentNullException.ThrowIfNull(definition);
        // Labels are compared case-insensitively, so a catalogue containing both "A" and "a" is
        // rejected as ambiguous.
        if (catalogLabels.Count == 0 || catalogLabels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalogLabels.Count)
            throw new InvalidOperationException("The BERT dataset requires a non-empty, unambiguous catalogue label order.");

        // Blank documents are dropped silently; the build fails only when every document is blank.
        var usable = source.Where(document => !string.IsNullOrWhiteSpace(document.Text)).ToArray();
        if (usable.Length == 0)
            throw new InvalidOperationException("No usable OCR text remains for BERT optimization.");

        var legacy = legacyFileHashes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var legacySources = (legacyDocuments ?? []).Where(document => !string.IsNullOrWhiteSpace(document.Text)).ToArray();
        var legacyContentIds = legacySources.Select(document => document.ContentId).ToHashSet(StringComparer.Ordinal);
        var legacySimHashes = definition.DetectNearDuplicates
            ? legacySources.Select(document => ComputeSimHash(document.Text)).Distinct().ToArray()
            : [];
        // Bit distance allowed between two 64-bit SimHashes. For example, a threshold of 0.9 gives
        // floor(0.1 * 64) = 6 bits. A threshold of 0.99 gives floor(0.64) = 0, which is raised to
        // 1, so at least one differing bit always still counts as near.
        int maximumLegacyDistance = Math.Max(1, (int)Math.Floor((1d - definition.NearDuplicateThreshold) * 64));
        // Uses the same three tests as the filter below, so the excluded documents this call adds
        // plus the clean ones equal the usable count.
        int excludedLegacyDocuments = preExcludedLegacyDocuments + usable.Count(document =>
            legacy.Contains(document.Source.FileHash) || legacyContentIds.Contains(document.ContentId)
            || (definition.DetectNearDuplicates && legacySimHashes.Length != 0 && legacySimHashes.Any(value =>
                BitOperations.PopCount(ComputeSimHash(document.Text) ^ value) <= maximumLegacyDistance)));
        var clean = usable.Where(document =>
            !legacy.Contains(document.Source.FileHash)
            && !legacyContentIds.Contains(document.ContentId)
            && (!definition.DetectNearDuplicates || legacySimHashes.Length == 0 || !legacySimHashes.Any(value =>
                BitOperations.PopCount(ComputeSimHash(document.Text) ^ value) <= maximumLegacyDistance)))
            .ToArray();

        var conflicts = new List<BertDatasetConflict>();
        int exactGroupsRemoved = 0;
        var representatives = new List<BenchmarkOcrDocument>();
        foreach (var exact in clean.GroupBy(document => document.ContentId, StringComparer.Ordinal))
        {
            // Labels are distinct case-insensitively and sorted so the conflict record is
            // deterministic.
            var labels = exact.Select(item => item.Source.CanonicalLabel).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value).ToArray();
            if (labels.Length > 1)
            {
                conflicts.Add(new BertDatasetConflict(
                    "exact-cross-label",
                    labels,
                    exact.Select(item => item.Source.RelativePath).OrderBy(value => value).ToArray()));
                // No document from a conflicting group survives, and none is counted in
                // exactGroupsRemoved.
                continue;
            }

            // The entry with the lowest relative path (case-insensitive) is kept; every other copy
            // counts as removed.
            var ordered = exact.OrderBy(item => item.Source.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
            representatives.Add(ordered[0]);
            exactGroupsRemoved += ordered.Length - 1;
        }

        // nearHashes is index-aligned with representatives; removed holds indexes into both.
        var nearHashes = representatives.Select(document => ComputeSimHash(document.Text)).ToArray();
        var removed = new HashSet<int>();
        int nearGroupsRemoved = 0;
        if (definition.DetectNearDuplicates)
        {
            var set = new DisjointSet(representatives.Count);
            // Each hash is filed under its four 16-bit segments, and two hashes are compared only
            // if at least one segment is identical. By pigeonhole, any pair within 3 bits shares a
            // segment. Pairs that differ in all four segments are never compared.
            var buckets = new Dictionary<(int Segment, ushort Value), List<int>>();
            int maximumDistance = Math.Max(1, (int)Math.Floor((1d - definition.NearDuplicateThreshold) * 64));
            for (int index = 0; index < representatives.Count; index++)
            {
                for (int segment = 0; segment < 4; segment++)
                {
                    ushort prefix = (ushort)((nearHashes[index] >> (segment * 16)) & 0xffff);
                    var key = (segment, prefix);
                    if (!buckets.TryGetValue(key, out var indexes))
                        buckets[key] = indexes = [];
                    // Each index is compared only with earlier indexes in the same bucket before
                    // being added. Joins are transitive: if A is near B and B is near C, all three
                    // form one component even when A and C are far apart.
                    foreach (var other in indexes)
                        if (BitOperations.PopCount(nearHashes[index] ^ nearHashes[other]) <= maximumDistance)
                            set.Join(index, other);
                    indexes.Add(index);
                }
            }

            // Indexes are grouped by their union-find root, so each group is one near-duplicate
            // component.
            foreach (var component in Enumerable.Range(0, representatives.Count).GroupBy(set.Find))
            {
                var indexes = component.ToArray();
                if (indexes.Length < 2)
                    continue;
                var labels = indexes.Select(index => representatives[index].Source.CanonicalLabel).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value).ToArray();
                // A mixed-label component is removed entirely and logged, without incrementing
                // nearGroupsRemoved.
                if (labels.Length > 1)
                {
                    foreach (int index in indexes)
                        removed.Add(index);
                    conflicts.Add(new BertDatasetConflict(
                        "near-cross-label",
                        labels,
                        indexes.Select(index => representatives[index].Source.RelativePath).OrderBy(value => value).ToArray()));
                    continue;
                }

                int keep = indexes.OrderBy(index => representatives[index].Source.RelativePath, StringComparer.OrdinalIgnoreCase).First();
                foreach (int index in indexes.Where(index => index != keep))
                {
                    removed.Add(index);
                    nearGroupsRemoved++;
                }
            }
        }

        // Indexed Where keeps cleanRepresentatives and cleanHashes aligned position by position.
        var cleanRepresentatives = representatives.Where((document, index) => !removed.Contains(index)).ToArray();
        var cleanHashes = nearHashes.Where((_, index) => !removed.Contains(index)).ToArray();
        // Content ids are unique here because exact grouping left one representative per id, so
        // ToDictionary cannot hit a duplicate key.
        var ocrById = cleanRepresentatives.Select((document, index) => (document.ContentId, SimHash: cleanHashes[index])).ToDictionary(item => item.ContentId, item => item.SimHash, StringComparer.Ordinal);
        var roles = new List<BertOptimizationDocument>(cleanRepresentatives.Length);
        // Grouping is ordinal, unlike the case-insensitive conflict checks above, so labels
        // differing only in case are partitioned separately.
        foreach (var label in cleanRepresentatives.GroupBy(document => document.Source.CanonicalLabel, StringComparer.Ordinal))
        {
            // Sorting by file hash, then path, makes role assignment independent of input order.
            var ordered = label.OrderBy(document => document.Source.FileHash, StringComparer.Ordinal)
                .ThenBy(document => document.Source.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
            // For example, 2 development plus 3 final-test documents requires 6, leaving at least
            // one incoming document.
            int required = definition.DevelopmentDocumentsPerType + definition.FinalTestDocumentsPerType + 1;
            if (ordered.Length < required)
                throw new InvalidOperationException($"Label '{label.Key}' has {ordered.Length} clean documents; {required} are required for development, final test and incoming data.");

            for (int index = 0; index < ordered.Length; index++)
            {
                // With 2 development and 3 final-test documents, positions 0–1 become Development,
                // 2–4 FinalTest and 5 onward Incoming.
                var role = index < definition.DevelopmentDocumentsPerType
                    ? BertDatasetRole.Development
                    : index < definition.DevelopmentDocumentsPerType + definition.FinalTestDocumentsPerType
                        ? BertDatasetRole.FinalTest
                        : BertDatasetRole.Incoming;
                // Counting from the first incoming document, offsets 0, 5, 10 and so on go to
                // Validation. With 7 incoming documents, offsets 0 and 5 give 2 validation and 5
                // train.
                roles.Add(new BertOptimizationDocument(ordered[index], role,
                    role == BertDatasetRole.Incoming && (index - definition.DevelopmentDocumentsPerType - definition.FinalTestDocumentsPerType) % 5 == 0
                        ? BertTrainingSplit.Validation
                        : BertTrainingSplit.Train,
                    ocrById[ordered[index].ContentId]));
            }
        }

        // Legacy SimHashes are rendered as 16 lowercase hex digits so they sort and hash alongside
        // the string identifiers.
        var legacyHashes = legacy.Concat(legacyContentIds).Concat(legacySimHashes.Select(value => value.ToString("x16"))).ToArray();
        var hash = ComputeDatasetHash(roles, catalogLabels, legacyHashes, conflicts);
        // Produces per-label document counts for one role, keyed ordinally.
        IReadOnlyDictionary<string, int> CountRole(BertDatasetRole role) =>
            roles.Where(item => item.Role == role).GroupBy(item => item.Ocr.Source.CanonicalLabel, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        return new BertOptimizationDatasetManifest(
            CurrentSchemaVersion, hash, [.. catalogLabels], roles, conflicts, exactGroupsRemoved, nearGroupsRemoved,
            excludedLegacyDocuments, CountRole(BertDatasetRole.Incoming), CountRole(BertDatasetRole.Development), CountRole(BertDatasetRole.FinalTest));
    }

    /// <summary>
    /// The payload is canonical: legacy identifiers, conflicts and documents are sorted ordinally,
    /// so input order does not change the hash. Catalogue labels keep their given order, so
    /// reordering them does change it.
    /// </summary>
    private static string ComputeDatasetHash(
        IEnumerable<BertOptimizationDocument> documents,
        IEnumerable<string> catalogLabels,
        IEnumerable<string> legacyHashes,
        IEnumerable<BertDatasetConflict> conflicts)
    {
        var payload = new StringBuilder();
        payload.Append($"schema={CurrentSchemaVersion}\nlabels={string.Join('|', catalogLabels)}\n");
        payload.Append($"legacy={string.Join('|', legacyHashes.OrderBy(value => value, StringComparer.Ordinal))}\n");
        payload.Append($"conflicts={string.Join('|', conflicts.Select(conflict => conflict.Kind + ":" + string.Join(',', conflict.RelativePaths)).OrderBy(value => value, StringComparer.Ordinal))}\n");
        payload.Append(string.Join("\n", documents.OrderBy(item => item.Ocr.ContentId, StringComparer.Ordinal)
            .Select(document => $"{document.Ocr.ContentId}|{document.Ocr.Source.CanonicalLabel}|{document.Role}|{document.TrainingSplit}")));
        // Yields 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToString()))).ToLowerInvariant();
    }

    internal static ulong ComputeSimHash(string text) => BertTextFingerprint.ComputeSimHash(text);

    /// <summary>
    /// Union-find over representative indexes, used only for near-duplicate clustering.
    /// </summary>
    private sealed class DisjointSet
    {
        private readonly int[] _parent;
        public DisjointSet(int count) => _parent = Enumerable.Range(0, count).ToArray();
        /// <summary>
        /// Recursive, and compresses the path by pointing each visited node straight at the root.
        /// </summary>
        public int Find(int value) => _parent[value] == value ? value : _parent[value] = Find(_parent[value]);
        /// <summary>
        /// Attaches the right root under the left root; joining already-connected indexes does
        /// nothing.
        /// </summary>
        public void Join(int left, int right)
        { left = Find(left); right = Find(right); if (left != right) _parent[right] = left; }
    }
}
