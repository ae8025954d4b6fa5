using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A model based classification locator with its output fields.
/// </summary>
public interface IClassificationLocator : ILocator
{
    List<ILocatorField> Fields { get; set; }

    List<IClassLocatorResult> Results { get; set; }
}
