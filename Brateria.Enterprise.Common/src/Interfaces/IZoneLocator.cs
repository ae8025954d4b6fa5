using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that reads values from fixed zones.
/// </summary>
public interface IZoneLocator : ILocator
{
    List<IZoneLocatorItem> Fields { get; set; }
}
