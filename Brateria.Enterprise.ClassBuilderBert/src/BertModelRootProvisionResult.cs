/*
 * Immutable positional record holding a model root's folder and settings paths, label lists, and
 * document counts per set and per label.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so equal contents in
/// separate collections are not equal.
/// </summary>
public sealed record BertModelRootProvisionResult
(
    string ModelRoot,
    string ActiveModelFolder,
    string SettingsPath,
    string BootstrapFolder,
    string BackupFolder,
    IReadOnlyList<string> CatalogLabels,
    IReadOnlyList<string> ActiveLabels,
    int BootstrapDocumentCount,
    int TrainingDocumentCount,
    int CalibrationDocumentCount,
    IReadOnlyDictionary<string, int> DocumentsPerLabel
);
