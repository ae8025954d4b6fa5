using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that classifies documents.
/// </summary>
public interface IClassLocator : ILocator
{
    List<IClassLocatorResult> Results { get; set; }
}
