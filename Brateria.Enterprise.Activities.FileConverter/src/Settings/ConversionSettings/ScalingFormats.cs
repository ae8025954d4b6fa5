/*
 * The implicit values run in declaration order from Auto 0 to AdaptiveA3Landscape 7, so inserting
 * a member shifts the values after it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum ScalingFormats { Auto, Letter, Legal, A3, A4, A5, Disabled, AdaptiveA3Landscape }
}
