/*
 * Supports refitting a hybrid model on an existing SVM version. OriginalTraining rebuilds the
 * exact row set the source version was trained on from the currently available rows, and rejects
 * it if anything differs. Verify opens the newly produced version folder and throws unless it
 * descends from the source, keeps the SVM artifacts and training settings unchanged, and has a
 * reset acceptance policy.
 */
using System.Text.Json;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.SelectionListBuilder;

internal static class BuilderRefit
{
    /// <summary>
    /// Files whose manifest entries must be identical between the source and the refitted version.
    /// </summary>
    public static readonly string[] PreservedFiles =
    [
        "model.onnx", "tfidf.json", "weights.npz", "catalog.json"
    ];

    public static DatasetSnapshot OriginalTraining(
        DatasetSnapshot available,
        ModelSnapshot source,
        string textProfile)
    {
        if (source.Manifest.TextProfile != textProfile)
        {
            throw new InvalidDataException("The selected version uses a different text extraction profile. Run a full training.");
        }

        // Rows are selected by text hash. Duplicate hashes among the available rows make the count
        // differ and are rejected.
        var hashes = source.Manifest.TrainingHashes.ToHashSet(StringComparer.Ordinal);
        var rows = available.Rows.Where(row => hashes.Contains(row.TextHash)).ToList();
        // Rejects an empty hash list, a missing row, fewer than 4 rows, or a recomputed snapshot
        // identity that differs from the recorded one.
        if (hashes.Count == 0 || rows.Count != hashes.Count || rows.Count < 4
            || DatasetStore.SnapshotIdentity(rows) != source.Manifest.TrainingDatasetId)
        {
            throw new InvalidDataException(
                "The original training snapshot is unavailable or its labels, groups or pages changed. Restore the original imports or run a full training.");
        }
        if (!double.IsFinite(source.Manifest.Regularization) || source.Manifest.Regularization <= 0)
        {
            throw new InvalidDataException("Invalid source SVM training settings.");
        }

        return new DatasetSnapshot(source.Manifest.TrainingDatasetId, rows);
    }

    public static void Verify(string folder, ModelManifest source, string sourceManifestHash)
    {
        // The snapshot is disposed once the checks finish.
        using var snapshot = new ModelSnapshot(folder);
        var manifest = snapshot.Manifest;
        // The new manifest must be schema 3 or 4, carry a new ModelId, and point to the source
        // version and its manifest hash.
        var derived = manifest.Schema is not (3 or 4)
            || manifest.ModelId == source.ModelId
            || manifest.SourceVersionId != source.VersionId
            || manifest.SourceManifestSha256 != sourceManifestHash;
        if (derived
            || manifest.SvmModelId != (source.Schema is 3 or 4 ? source.SvmModelId : source.ModelId)
            || manifest.TrainingDatasetId != source.TrainingDatasetId
            || !manifest.TrainingHashes.SequenceEqual(source.TrainingHashes, StringComparer.Ordinal)
            || manifest.Regularization != source.Regularization
            || manifest.TextProfile != source.TextProfile
            || PreservedFiles.Any(name => manifest.Files[name] != source.Files[name])
            || snapshot.Acceptance.Calibrated
            || snapshot.Acceptance.Certified
            || snapshot.Acceptance.MinimumScore is not null
            || snapshot.Acceptance.MinimumMargin is not null
            || manifest.CalibrationDatasetId is not null
            || manifest.TestDatasetId is not null)
        {
            throw new InvalidDataException(
                "Hybrid refresh did not preserve the selected SVM or reset its acceptance policy. Nothing was published.");
        }
    }
}
