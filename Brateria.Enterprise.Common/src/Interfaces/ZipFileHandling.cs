namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// What an import does with an archive (zip, 7z, rar) among the imported files. The .ocf stores
/// it as a number. Only Recursive and NotCombinedRecursive extract; Ignore skips the archive and
/// Error refuses it.
/// </summary>
public enum ZipFileHandling
{
    Recursive = 0,
    /// <summary>Extracted with each folder of the archive kept as a document of its own.</summary>
    NotCombinedRecursive = 1,
    Ignore = 2,
    Error = 3
}
