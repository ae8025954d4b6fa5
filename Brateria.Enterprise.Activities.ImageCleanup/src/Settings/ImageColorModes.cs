/*
 * Three color modes an image can be in: color, grayscale, or mono.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    public enum ImageColorModes
    {
        Color,
        GrayScale,
        Mono
    }
}
