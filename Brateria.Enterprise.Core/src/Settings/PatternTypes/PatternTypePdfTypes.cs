/*
 * PDF traits a pattern can test, with explicit values 0 to 2.
 */
namespace Brateria.Enterprise.Core.Settings.PatternTypes
{
    public enum PatternTypePdfTypes
    {
        Signed = 0,
        Protected = 1,
        Text = 2

    }

}
