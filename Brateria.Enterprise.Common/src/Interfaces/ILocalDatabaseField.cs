using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A column of a local database and how its values are compared.
/// </summary>
public interface ILocalDatabaseField
{
    string Name { get; set; }

    bool IsFuzzySearch { get; set; }

    bool IsIgnoreSpaces { get; set; }

    bool IsIgnoreCase { get; set; }

    string IgnoreChars { get; set; }

    List<KeyValuePair<string, string>> Substitutions { get; }

    XmlElement SaveToXml(XmlDocument xml);
}
