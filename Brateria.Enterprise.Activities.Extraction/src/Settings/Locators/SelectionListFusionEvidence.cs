using Brateria.Enterprise.SelectionListModel;
using Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>Caller-owned evidence for the separate fusion diagnostics stage.</summary>
public sealed record SelectionListFusionEvidence(
    BertFusionBinding Binding,
    BertFusionEvidence Evidence,
    ModelPrediction Original,
    ModelPrediction Combined,
    string DocumentFingerprint,
    string BertTextHash,
    ClassificationResultOnnx BertTop);
