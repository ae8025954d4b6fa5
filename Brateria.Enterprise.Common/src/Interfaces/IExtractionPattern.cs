/*
 * Describes a locator's search pattern: the text searched, the options that loosen matching, a
 * weight and a dictionary reference, along with XML saving and checks on referenced component ids.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A search pattern of a locator, with its matching options.
/// </summary>
public interface IExtractionPattern : IValidate
{
    bool Enabled { get; set; }

    string Description { get; set; }

    bool IgnoreCase { get; set; }

    bool IgnoreSpaces { get; set; }

    bool IsFixedText { get; set; }

    bool WholeWord { get; set; }

    bool IsFuzzySearch { get; set; }

    string SearchPattern { get; set; }

    string IgnoreChars { get; set; }

    /// <summary>
    /// This is an ordered list of string pairs, so duplicate keys are allowed.
    /// </summary>
    List<KeyValuePair<string, string>> Substitutions { get; set; }

    int Weight { get; set; }

    Guid DictionaryId { get; set; }

    XmlElement SaveToXml(XmlDocument xml);

    bool HasComponentId(Guid id);

    void ReplaceComponentId(Guid oldId, Guid newId);
}
