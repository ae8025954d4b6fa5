namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// A document or medium holds no pages with content, so it yields no output.
/// </summary>
[Serializable]
public class EmptyDocumentException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EmptyDocumentException"/> class.
    /// </summary>
    public EmptyDocumentException()
    {
    }
}
