using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Toolbox;

/// <summary>
/// The ZipFileHandling values under the names ZipExtractor tests them by.
/// </summary>
public static class ZipFileHandlingSettings
{
    /// <summary>
    /// The archive's folders become folder documents, each holding its entries, instead of all
    /// entries being added to the parent.
    /// </summary>
    public const ZipFileHandling Flatten = ZipFileHandling.NotCombinedRecursive;
}
