using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that finds named entities in the text.
/// </summary>
public interface INlpLocator : ILocator
{
    List<INlpLocatorField> Fields { get; set; }
}
