using System;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A field to extract: where its value comes from (locator and locator field, fixed or default
/// value) and how many alternatives it keeps.
/// </summary>
public interface IExtractionField : IValidate
{
    Guid Id { get; set; }

    string Name { get; set; }

    string Description { get; set; }

    bool IsRequired { get; set; }

    int MaxAlternatives { get; set; }

    int AlternativeIndex { get; set; }

    bool DistinctValues { get; set; }

    bool MergeAlternatives { get; set; }

    FieldTypes FieldType { get; set; }

    FieldDataTypes FieldDataType { get; set; }

    string FixedValue { get; set; }

    string DefaultValue { get; set; }

    Guid LocatorId { get; set; }

    ILocator Locator { get; set; }

    ILocatorField LocatorField { get; set; }

    SearchTypes SearchType { get; set; }

    TargetTypes TargetType { get; set; }

    void SetSearchType(SearchTypes searchType);

    bool CompareField(IExtractionField fieldToCompare);

    XmlElement SaveToXml(XmlDocument xml);

    IExtractionField LoadFromXml(XmlNode xnMain, bool optional);
}
