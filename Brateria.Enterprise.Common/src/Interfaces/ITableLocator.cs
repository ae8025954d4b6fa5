using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that reads tables, one field per column.
/// </summary>
public interface ITableLocator : ILocator
{
    List<ITableLocatorField> TableLocatorFields { get; set; }
}
