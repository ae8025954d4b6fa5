/*
 * Noise models that NoiseRemoval saves as integers, so the order of these members matters.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy
{
    public enum CleanupNoiseModels
    {
        WhiteNoise,
        CorrelatedNoise
    }
}
