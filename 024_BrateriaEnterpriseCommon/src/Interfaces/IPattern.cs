using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A classification or rule pattern, saved to and loaded from the project XML.
/// </summary>
public interface IPattern : IValidate, IItemsCopyPaste
{
    XmlElement SaveToXml(XmlDocument xml);

    IPattern LoadFromXml(XmlNode xnMain, bool optional);
}
