/*
 * Predefined process choices; None is zero and LZW_Contrast is set to two.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    public enum PredefinedProcessTypes
    {
        None,
        LZW_Contrast = 2
    }
}
