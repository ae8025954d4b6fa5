namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Policy for cached OCR results.
/// </summary>
public enum OcrCachePolicy
{
    /// <summary>
    /// Reuse is zero, so an unset cache policy selects Reuse.
    /// </summary>
    Reuse = 0,
    Refresh = 1
}
