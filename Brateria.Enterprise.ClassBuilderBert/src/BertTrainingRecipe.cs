/*
 * Holds one classifier training configuration as a mutable settings object, plus the
 * BuilderVersion record at the end. Every property starts from a default, and the static factories
 * override a subset to build named presets. Validate is the single gate that checks ranges and
 * combinations, throwing InvalidOperationException on the first failure it meets. Only
 * CreateValidatedProductionRecipe calls Validate itself, so recipes from the other factories or
 * from deserialization must be validated by the caller. GradientAccumulationSteps is computed from
 * the two batch sizes rather than stored, and JsonIgnore keeps it out of System.Text.Json output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.ClassBuilderBert;

[Serializable]
public sealed class BertTrainingRecipe
{
    /// <summary>
    /// Validate rejects any RecipeVersion other than this value, so recipes saved under another
    /// version number fail validation instead of being silently reinterpreted.
    /// </summary>
    public const int CurrentRecipeVersion = 1;

    /// <summary>
    /// System.Text.Json leaves initializer values in place for absent JSON properties, so a payload
    /// without RecipeVersion is read as the current version.
    /// </summary>
    public int RecipeVersion { get; set; } = CurrentRecipeVersion;
    public string Name { get; set; } = "robbert-base-head512";
    public BertBackboneKind Backbone { get; set; } = BertBackboneKind.RobBertBase;
    /// <summary>
    /// Empty by default, and Validate rejects empty or whitespace paths, so every usable recipe
    /// must set this explicitly.
    /// </summary>
    public string BaseModelPath { get; set; } = string.Empty;
    /// <summary>
    /// No initializer, so this starts at the enum's default value unless a factory or payload sets
    /// it.
    /// </summary>
    public BertWindowStrategy WindowStrategy { get; set; }
    /// <summary>Versioned text cleanup identifier; leave <c>Legacy</c> to reproduce existing models.</summary>
    public string Cleanup { get; set; } = "Legacy";
    /// <summary>Content tokens per chunk.</summary>
    public int ChunkTokens { get; set; } = 510;
    /// <summary>Overlapping tokens between chunks; must be smaller than the chunk.</summary>
    public int ChunkOverlap { get; set; }
    public BertDocumentPooling DocumentPooling { get; set; }
    public bool UseDocumentLevelLoss { get; set; }
    /// <summary>
    /// Validate requires a finite value above zero.
    /// </summary>
    public double FirstWindowWeight { get; set; } = 2.0;
    public BertUpdateStrategy UpdateStrategy { get; set; } = BertUpdateStrategy.RebuildCumulative;
    public bool EnableSelfLearning { get; set; }
    public BertReadinessMode ReadinessMode { get; set; } = BertReadinessMode.CatalogFraction;
    public int MinimumExamplesPerType { get; set; } = 30;
    public int InitialMinimumLabels { get; set; }
    public double InitialCatalogFraction { get; set; } = 0.25;
    public int RetrainingBlockSize { get; set; } = 50;
    public bool TrainWhenNewLabelMatures { get; set; } = true;
    /// <summary>
    /// Validate requires at least 1 here and bounds HardNegativeReplayPerLabel to 0 through this
    /// value, so with the default 100 the hard-negative count may be 0..100.
    /// </summary>
    public int BalancedReplayPerLabel { get; set; } = 100;
    public int HardNegativeReplayPerLabel { get; set; }
    public BertReplaySelectionStrategy ReplaySelectionStrategy { get; set; }
    public BertLossKind Loss { get; set; }
    public BertLayerFreezeMode LayerFreeze { get; set; }
    public BertSchedulerKind Scheduler { get; set; }
    public BertUnknownStrategy UnknownStrategy { get; set; }
    public double LearningRate { get; set; } = 2e-5;
    public int PerDeviceBatchSize { get; set; } = 8;
    /// <summary>
    /// Must be at least PerDeviceBatchSize for Validate to pass.
    /// </summary>
    public int EffectiveBatchSize { get; set; } = 16;
    [JsonIgnore]
    public int GradientAccumulationSteps => Math.Max(1, EffectiveBatchSize / Math.Max(1, PerDeviceBatchSize));
    public int InferenceBatchSize { get; set; } = 8;
    public int MaximumEpochs { get; set; } = 20;
    public int EarlyStoppingPatience { get; set; } = 2;
    public double WarmupRatio { get; set; } = 0.1;
    public double FocalGamma { get; set; } = 2.0;
    public double LabelSmoothing { get; set; }
    public bool UseBFloat16 { get; set; } = true;
    public bool UseTensorFloat32 { get; set; } = true;
    public bool FullDeterminism { get; set; } = true;
    /// <summary>
    /// Any value other than None requires ConvertToOnnx to be true.
    /// </summary>
    public BertOnnxQuantization OnnxQuantization { get; set; } = BertOnnxQuantization.None;
    public bool ConvertToOnnx { get; set; } = true;
    public bool SeparateValidationAndCalibration { get; set; }
    public bool UseMarginThresholds { get; set; }
    public bool UsePerTypeThresholds { get; set; } = true;
    public bool UseErrorGuard { get; set; }
    public BertThresholdCalibrationMethod ThresholdCalibrationMethod { get; set; }
    public double ErrorGuardMargin { get; set; } = 0.75;
    public int ErrorGuardMinimumErrors { get; set; } = 1;
    /// <summary><c>Auto</c> (the default), <c>Cpu</c> or <c>Cuda</c>.</summary>
    public string TrainingDevice { get; set; } = "Auto";
    public int CpuThreads { get; set; } = 4;
    /// <summary>
    /// Zero by default; Validate only rejects negative values.
    /// </summary>
    public int MaximumMemoryMb { get; set; }
    /// <summary>
    /// Validate accepts (0, 1], so the production value 1.0 is allowed.
    /// </summary>
    public double TargetPrecision { get; set; } = 0.95;
    public int MinimumThresholdAcceptances { get; set; } = 3;
    public int Seed { get; set; } = 42;
    /// <summary>
    /// This and MaximumValidationRegression must be finite and within [0, 1].
    /// </summary>
    public double MinimumValidationMacroF1 { get; set; } = 0.5;
    public double MaximumValidationRegression { get; set; } = 0.02;

    /// <summary>
    /// Not validated here; an empty or whitespace baseModelPath yields a recipe that Validate later
    /// rejects. It pairs document-level loss with Head512, which passes the RandomWindowTrain
    /// check.
    /// </summary>
    public static BertTrainingRecipe CreateSelfLearningRecipe(string baseModelPath) => new()
    {
        Name = "self-learning-head512-cpu",
        EnableSelfLearning = true,
        BaseModelPath = baseModelPath,
        WindowStrategy = BertWindowStrategy.Head512,
        Cleanup = "Legacy",
        TrainingDevice = "Cpu",
        MinimumExamplesPerType = 20,
        ReadinessMode = BertReadinessMode.FixedMinimumLabels,
        InitialMinimumLabels = 2,
        RetrainingBlockSize = 50,
        MaximumEpochs = 12,
        SeparateValidationAndCalibration = true,
        TargetPrecision = 0.995,
        UseDocumentLevelLoss = true,
        Loss = BertLossKind.DocumentBalancedSampler,
        MaximumMemoryMb = 16384,
        UseBFloat16 = false,
        UseTensorFloat32 = false,
    };

    /// <summary>
    /// Checks run in order and the first failing rule throws; the recipe is never modified, so a
    /// caller can fix the reported setting and call again.
    /// </summary>
    public void Validate()
    {
        // ChunkTokens must be 32..510 inclusive and overlap 0..ChunkTokens-1: 128 with overlap 64
        // passes, while 510 with overlap 510 fails.
        if (ChunkTokens is < 32 or > 510 || ChunkOverlap < 0 || ChunkOverlap >= ChunkTokens)
            throw new InvalidOperationException("Chunk size must be 32..510 and overlap smaller than the chunk.");
        // Matching is exact and case-sensitive, so "legacy" is rejected.
        if (Cleanup is not ("Legacy" or "LightV1" or "HeadersV1"))
            throw new InvalidOperationException("Unsupported versioned cleanup recipe.");
        // The device string is also case-sensitive; "cpu" fails even though "Cpu" passes.
        if (TrainingDevice is not ("Auto" or "Cpu" or "Cuda") || CpuThreads < 1 || MaximumMemoryMb < 0)
            throw new InvalidOperationException("Invalid training resource limits.");
        // The IsFinite checks are needed because NaN fails every relational comparison, so the
        // range patterns alone would let NaN through.
        if (!double.IsFinite(MinimumValidationMacroF1) || MinimumValidationMacroF1 is < 0 or > 1 || !double.IsFinite(MaximumValidationRegression) || MaximumValidationRegression is < 0 or > 1)
            throw new InvalidOperationException("Invalid publication quality gate.");

        if (RecipeVersion != CurrentRecipeVersion)
        {
            throw new InvalidOperationException(
                $"Unsupported BERT recipe version {RecipeVersion}; expected {CurrentRecipeVersion}.");
        }

        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new InvalidOperationException("A BERT training recipe requires a name.");
        }

        if (string.IsNullOrWhiteSpace(BaseModelPath))
        {
            throw new InvalidOperationException(
                "A BERT training recipe requires a local BaseModelPath.");
        }

        // With the default 30 or the preset values 20 and 5 this passes; only 0 or 1 or negatives
        // fail.
        if (MinimumExamplesPerType is < 2)
        {
            throw new InvalidOperationException(
                "MinimumExamplesPerType must be at least 2.");
        }

        if (InitialMinimumLabels is < 0)
        {
            throw new InvalidOperationException(
                "InitialMinimumLabels cannot be negative.");
        }

        if (InitialCatalogFraction is <= 0 or > 1)
        {
            throw new InvalidOperationException(
                "InitialCatalogFraction must be in (0, 1].");
        }

        if (RetrainingBlockSize < 1 ||
            BalancedReplayPerLabel < 1)
        {
            throw new InvalidOperationException(
                "BERT block and replay sizes must be positive.");
        }

        if (HardNegativeReplayPerLabel < 0 ||
            HardNegativeReplayPerLabel > BalancedReplayPerLabel)
        {
            throw new InvalidOperationException(
                "HardNegativeReplayPerLabel must be between zero and " +
                "BalancedReplayPerLabel.");
        }

        // IsFinite excludes NaN and positive infinity, which the comparison with zero alone would
        // miss.
        if (!double.IsFinite(LearningRate) || LearningRate <= 0)
        {
            throw new InvalidOperationException(
                "LearningRate must be positive.");
        }

        // Together with the Math.Max guards this keeps GradientAccumulationSteps at 1 or more.
        if (PerDeviceBatchSize < 1 ||
            EffectiveBatchSize < PerDeviceBatchSize)
        {
            throw new InvalidOperationException(
                "EffectiveBatchSize must be at least PerDeviceBatchSize.");
        }

        if (InferenceBatchSize < 1)
        {
            throw new InvalidOperationException(
                "InferenceBatchSize must be positive.");
        }

        if (!double.IsFinite(FirstWindowWeight) || FirstWindowWeight <= 0)
        {
            throw new InvalidOperationException(
                "FirstWindowWeight must be positive.");
        }

        // The check only fires when both are set; a RandomWindowTrain recipe with the default
        // false for UseDocumentLevelLoss passes.
        if (UseDocumentLevelLoss &&
            WindowStrategy == BertWindowStrategy.RandomWindowTrain)
        {
            throw new InvalidOperationException(
                "RandomWindowTrain cannot be combined with document-level loss.");
        }

        if (OnnxQuantization != BertOnnxQuantization.None &&
            !ConvertToOnnx)
        {
            throw new InvalidOperationException(
                "ONNX quantization requires ConvertToOnnx.");
        }

        if (MaximumEpochs is < 1 || EarlyStoppingPatience is < 1)
        {
            throw new InvalidOperationException(
                "Epoch and early-stopping settings must be positive.");
        }

        // Both ranges include 0 and exclude 1, so LabelSmoothing 0 passes and 1.0 fails.
        if (WarmupRatio is < 0 or >= 1 || LabelSmoothing is < 0 or >= 1)
        {
            throw new InvalidOperationException(
                "WarmupRatio and LabelSmoothing must be in [0, 1).");
        }

        // FocalGamma is checked whatever the Loss setting is, so it must stay positive even when
        // unused.
        if (FocalGamma <= 0 || TargetPrecision is <= 0 or > 1)
        {
            throw new InvalidOperationException(
                "FocalGamma and TargetPrecision are invalid.");
        }

        if (MinimumThresholdAcceptances < 1)
            throw new InvalidOperationException("MinimumThresholdAcceptances must be positive.");

        if (!double.IsFinite(ErrorGuardMargin) || ErrorGuardMargin is < 0 or > 1)
            throw new InvalidOperationException("ErrorGuardMargin must be in [0, 1].");

        if (ErrorGuardMinimumErrors < 1)
            throw new InvalidOperationException("ErrorGuardMinimumErrors must be positive.");
    }

    /// <summary>
    /// Returns seven recipes built by Create, each keeping every other property at its default;
    /// none is validated here, so an empty path argument only surfaces when Validate is called.
    /// </summary>
    public static IReadOnlyList<BertTrainingRecipe> CreateScreeningRecipes(
        string robBertBasePath,
        string robBertLargePath,
        string distilBertPath) =>
    [
        Create(
            "robbert-base-head512",
            BertBackboneKind.RobBertBase,
            robBertBasePath,
            BertWindowStrategy.Head512,
            learningRate: 2e-5),

        Create(
            "robbert-base-headtail",
            BertBackboneKind.RobBertBase,
            robBertBasePath,
            BertWindowStrategy.HeadTail,
            learningRate: 2e-5),

        Create(
            "robbert-base-pageaware2",
            BertBackboneKind.RobBertBase,
            robBertBasePath,
            BertWindowStrategy.PageAware2,
            learningRate: 2e-5),

        Create(
            "robbert-base-uniform3",
            BertBackboneKind.RobBertBase,
            robBertBasePath,
            BertWindowStrategy.Uniform3,
            learningRate: 2e-5),

        Create(
            "robbert-base-random-window",
            BertBackboneKind.RobBertBase,
            robBertBasePath,
            BertWindowStrategy.RandomWindowTrain,
            learningRate: 2e-5),

        Create(
            "robbert-large-head512",
            BertBackboneKind.RobBertLarge,
            robBertLargePath,
            BertWindowStrategy.Head512,
            learningRate: 1e-5,
            perDeviceBatchSize: 4),

        Create(
            "distilbert-head512",
            BertBackboneKind.DistilBert,
            distilBertPath,
            BertWindowStrategy.Head512,
            learningRate: 3e-5)
    ];

    /// <summary>Default production recipe, validated before it is returned.</summary>
    public static BertTrainingRecipe CreateValidatedProductionRecipe(string robBertBasePath)
    {
        // Sets nearly every property explicitly rather than relying on defaults, so a later change
        // to a default does not alter this preset.
        var recipe = new BertTrainingRecipe
        {
            Name = "robbert-base-first2last-docloss-margin-errorguard-replay50-v2",
            Backbone = BertBackboneKind.RobBertBase,
            BaseModelPath = robBertBasePath,
            WindowStrategy = BertWindowStrategy.FirstTwoLast,
            DocumentPooling = BertDocumentPooling.MeanLogits,
            UseDocumentLevelLoss = true,
            FirstWindowWeight = 2.0,
            UpdateStrategy = BertUpdateStrategy.BalancedReplay,
            ReplaySelectionStrategy = BertReplaySelectionStrategy.SimHashDiversity,
            HardNegativeReplayPerLabel = 0,
            Loss = BertLossKind.DocumentBalancedSampler,
            LayerFreeze = BertLayerFreezeMode.None,
            Scheduler = BertSchedulerKind.Linear,
            UnknownStrategy = BertUnknownStrategy.UnknownClassEnergy,
            ReadinessMode = BertReadinessMode.CatalogFraction,
            MinimumExamplesPerType = 5,
            InitialMinimumLabels = 0,
            InitialCatalogFraction = 0.25,
            RetrainingBlockSize = 50,
            TrainWhenNewLabelMatures = true,
            BalancedReplayPerLabel = 50,
            LearningRate = 3e-5,
            PerDeviceBatchSize = 4,
            EffectiveBatchSize = 16,
            InferenceBatchSize = 8,
            MaximumEpochs = 12,
            EarlyStoppingPatience = 2,
            WarmupRatio = 0.1,
            LabelSmoothing = 0,
            UseBFloat16 = true,
            UseTensorFloat32 = true,
            FullDeterminism = true,
            ConvertToOnnx = true,
            OnnxQuantization = BertOnnxQuantization.None,
            SeparateValidationAndCalibration = true,
            UsePerTypeThresholds = true,
            UseMarginThresholds = true,
            UseErrorGuard = true,
            ErrorGuardMargin = 0.75,
            ErrorGuardMinimumErrors = 1,
            ThresholdCalibrationMethod = BertThresholdCalibrationMethod.EmpiricalPrecision,
            TargetPrecision = 1.0,
            MinimumThresholdAcceptances = 5,
            Seed = 42,
        };
        // Throws InvalidOperationException if robBertBasePath is empty or whitespace, since every
        // other value here is within range.
        recipe.Validate();
        return recipe;
    }

    /// <summary>
    /// EffectiveBatchSize is fixed at 16, so the default per-device 8 gives 2 accumulation steps
    /// and the large-backbone value 4 gives 4.
    /// </summary>
    private static BertTrainingRecipe Create(
        string name,
        BertBackboneKind backbone,
        string path,
        BertWindowStrategy window,
        double learningRate,
        int perDeviceBatchSize = 8) => new()
        {
            Name = name,
            Backbone = backbone,
            BaseModelPath = path,
            WindowStrategy = window,
            LearningRate = learningRate,
            PerDeviceBatchSize = perDeviceBatchSize,
            EffectiveBatchSize = 16
        };
}

/// <summary>
/// Positional record with value equality: two instances with the same name, folder, flag and report
/// compare equal.
/// </summary>
public sealed record BuilderVersion(string Name, string Folder, bool Active, string Report);
