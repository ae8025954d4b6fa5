/*
 * Defines the data of a saved lexical classifier: a public metadata record, and an internal
 * snapshot that pairs it with model state, calibration settings and observations.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Aggressiveness defaults to 0.5 and ClassWeighted to false when not supplied.
/// </summary>
public sealed record AdaptiveLexicalModelManifest(
    int SchemaVersion,
    string Algorithm,
    int FeatureDimension,
    IReadOnlyList<string> Labels,
    string CatalogHash,
    int TrainingDocumentCount,
    DateTimeOffset SavedAtUtc,
    double Aggressiveness = 0.5,
    bool ClassWeighted = false,
    LexicalFeatureOptions? FeatureOptions = null);

/// <summary>
/// The last four members default to null, so a snapshot needs only manifest, model, thresholds and
/// observations.
/// </summary>
internal sealed record AdaptiveLexicalSnapshot(
    AdaptiveLexicalModelManifest Manifest,
    ReplayPassiveAggressiveState Model,
    ThresholdCalibrationOptions ThresholdOptions,
    IReadOnlyList<ConfidenceObservation> ConfidenceObservations,
    IReadOnlyList<AdaptiveLexicalTrainingFeatures>? TrainingFeatures = null,
    ThresholdCalibrationOptions? FusionThresholdOptions = null,
    IReadOnlyList<ConfidenceObservation>? FusionConfidenceObservations = null,
    IReadOnlyList<AdaptiveLexicalReplayFeatures>? ReplayFeatures = null);
