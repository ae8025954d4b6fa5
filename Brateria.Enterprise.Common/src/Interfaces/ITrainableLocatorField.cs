using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A field of a trainable locator: where it is searched (margins, fixed zone) and whether it is
/// trained automatically.
/// </summary>
public interface ITrainableLocatorField : ILocatorField
{
    int MaxAlternatives { get; set; }

    int AlternativeIndex { get; set; }

    string DefaultValue { get; set; }

    string MergeChars { get; set; }

    int MarginX { get; set; }

    int MarginY { get; set; }

    bool IsFixedZone { get; set; }

    bool IsAutoTrain { get; set; }

    List<IAlternative> Results { get; set; }

    Guid LocatorId { get; set; }

    ILocator Locator { get; set; }

    XmlElement SaveToXml(XmlDocument xml);
}
