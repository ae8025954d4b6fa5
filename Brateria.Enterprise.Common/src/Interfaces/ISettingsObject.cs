using System;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A named configuration object of a project that is saved to and loaded from the project XML.
/// </summary>
public interface ISettingsObject
{
    Guid Id { get; set; }

    string Name { get; set; }

    Guid ProjectId { get; set; }

    XmlElement SaveToXml(XmlDocument xml);

    ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
}
