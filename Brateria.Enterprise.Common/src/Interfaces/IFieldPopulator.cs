namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Replaces the placeholders in a text or path by the values of the document process.
/// </summary>
public interface IFieldPopulator
{
    string ConvertText(string text, IDocumentProcess docProcess);

    string ConvertPath(string text, IDocumentProcess docProcess);
}
