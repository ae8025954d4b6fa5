using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that learns field positions from validated documents.
/// </summary>
public interface ITrainableLocator : ILocator
{
    List<ITrainableLocatorField> Fields { get; set; }
}
