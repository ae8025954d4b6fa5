using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// An entity field of the NLP locator with its minimum confidence.
/// </summary>
public interface INlpLocatorField : ILocatorField
{
    bool IsEnabled { get; set; }

    int MinConfidence { get; set; }

    List<IAlternative> Results { get; set; }

    XmlElement SaveToXml(XmlDocument xml);
}
