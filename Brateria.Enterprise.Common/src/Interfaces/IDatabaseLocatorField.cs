using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A column of a database locator: how it is searched in the text and whether its value
/// replaces the found text.
/// </summary>
public interface IDatabaseLocatorField : ILocatorField
{
    bool IsSearch { get; set; }

    bool IsReplaceValue { get; set; }

    bool IsSingleLine { get; set; }

    bool IsWholeWord { get; set; }

    double Weight { get; set; }

    int GroupIndex { get; set; }

    IFieldFormatter Formatter { get; set; }

    IValidationRule ValidationRule { get; set; }

    XmlElement SaveToXml(XmlDocument xml);
}
