/*
 * Five ways to convert to mono, with implicit values from zero to four.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    public enum MonoConversionModes
    {
        Bilevel,
        QuantizeNoDither,
        Remap,
        Treshold,
        QuantizeDither
    }
}
