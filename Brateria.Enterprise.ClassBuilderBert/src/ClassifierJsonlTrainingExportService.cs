/*
 * Declares records for importing classifier training data: one labelled text with its source,
 * group and text profile, and a result counting imported items against duplicates. It also
 * declares per-item metadata that pairs a hash with those same fields.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.ClassBuilderBert;

public sealed record ClassifierTrainingImport(
    string Label,
    string Text,
    string Source,
    string GroupId,
    string TextProfile);

public sealed record ClassifierImportResult(int Imported, int Duplicates);

public sealed record ClassifierImportMetadata(
    string Hash,
    string Label,
    string Source,
    string GroupId,
    string TextProfile);
