using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A content type of an export destination with the links of its fields to field results.
/// </summary>
public interface ICEContentType
{
    string Name { get; set; }

    List<FieldLink> FieldLinks { get; set; }

    ICEContentType LoadFromXml(XmlNode xnMain, bool optional, string type);

    XmlElement SaveToXml(XmlDocument xml, string type);
}
