namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// What an import does with content of an unsupported type: leave it out, throw, or import it
/// anyway. Stored as its number. The mail connectors name the three AttachFileIgnore,
/// AttachFileException and ChangeState; the zip extractor IgnoreAll, ThrowError and ImportAll; the
/// file insertion activity Default and ConvertFile.
/// </summary>
public enum UnsupportedContentLogics
{
    Ignore = 0,
    ThrowError = 1,
    ImportAll = 2
}
