/*
 * Declares twelve enumerations of named options. Their members carry no explicit values, so each
 * gets its position from zero in declaration order. Reordering or inserting a member therefore
 * changes the integer that any stored or cast value maps to.
 */
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.ClassBuilderBert.Manifests;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.ClassBuilderBert
{
    public enum BertUpdateStrategy
    {
        /// <summary>
        /// ContinueCumulative is value 0, so it is what default(BertUpdateStrategy) and an unset
        /// field of this type hold.
        /// </summary>
        ContinueCumulative,
        BalancedReplay,
        RebuildCumulative
    }

    public enum BertDocumentPooling
    {
        MeanLogits,
        MaxLogits,
        LogMeanExp,
        FirstWindowWeightedMean
    }

    public enum BertBackboneKind
    {
        Custom,
        RobBertBase,
        RobBertLarge,
        DistilBert
    }

    /// <summary>
    /// Ten members numbered 0 to 9, with Sliding3 as 9. An integer outside 0–9 cast to this type
    /// still compiles but matches no name.
    /// </summary>
    public enum BertWindowStrategy
    {
        Head512,
        HeadTail,
        PageAware2,
        Uniform3,
        RandomWindowTrain,
        FirstTwoLast,
        Uniform5,
        FirstPage,
        ContentAware3,
        Sliding3
    }

    public enum BertLossKind
    {
        CrossEntropy,
        InverseSqrtClassWeighted,
        BalancedSampler,
        DocumentBalancedSampler,
        Focal
    }

    public enum BertSchedulerKind
    {
        Linear,
        Cosine
    }

    public enum BertLayerFreezeMode
    {
        None,
        LowerHalf,
        ClassifierAndTopFour
    }

    public enum BertReplaySelectionStrategy
    {
        StableContentId,
        SimHashDiversity
    }

    public enum BertThresholdCalibrationMethod
    {
        EmpiricalPrecision,
        Wilson95LowerBound
    }

    public enum BertUnknownStrategy
    {
        MaximumSoftmax,
        Energy,
        UnknownClass,
        EnergyOnly,
        UnknownClassEnergy
    }

    public enum BertOnnxQuantization
    {
        None,
        DynamicInt8
    }

    public enum BertReadinessMode
    {
        LegacyPerType,
        FixedMinimumLabels,
        CatalogFraction
    }
}
