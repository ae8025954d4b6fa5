/*
 * Units for measurements: English, metric, or raw pixels.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    public enum MeasurementUnits
    {
        English,
        Metric,
        Pixels,
    }
}
