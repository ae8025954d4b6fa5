using System;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A field of a validation form, linked to a validation rule and a formatter.
/// </summary>
public interface IValidationField
{
    Guid Id { get; set; }

    string Name { get; set; }

    Guid ValidationRuleId { get; set; }

    Guid FormatterId { get; set; }

    XmlElement SaveToXml(XmlDocument xml);

    IValidationField LoadFromXml(XmlNode xnMain, bool optional);
}
