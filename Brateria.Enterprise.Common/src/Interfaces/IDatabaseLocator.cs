using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that finds the rows of a database in the text.
/// </summary>
public interface IDatabaseLocator : ILocator
{
    List<IDatabaseLocatorField> Fields { get; set; }

    List<LocalDbData> Results { get; set; }
}
