using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A zone of a zone locator: its region on the page and the alternatives found in it, one list
/// per document.
/// </summary>
public interface IZoneLocatorItem : ILocatorField
{
    RegionF Region { get; set; }

    List<List<IAlternative>> Results { get; set; }

    List<int> OffsetsX { get; set; }

    List<int> OffsetsY { get; set; }

    ZoneLocatorFieldTypes Type { get; set; }

    XmlElement SaveToXml(XmlDocument xml);
}
