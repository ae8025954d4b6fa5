using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A column of a table locator, filled by its own locator.
/// </summary>
public interface ITableLocatorField : ILocatorField
{
    int MaxAlternatives { get; set; }

    int AlternativeIndex { get; set; }

    string DefaultValue { get; set; }

    string MergeChars { get; set; }

    List<IAlternative> Results { get; set; }

    Guid LocatorId { get; set; }

    ILocator Locator { get; set; }

    XmlElement SaveToXml(XmlDocument xml);
}
