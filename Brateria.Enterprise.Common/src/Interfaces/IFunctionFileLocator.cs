using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that classifies documents by the function files under RootFolder.
/// </summary>
public interface IFunctionFileLocator : ILocator
{
    string RootFolder { get; set; }

    List<IFunctionFileLocatorResult> Results { get; set; }
}
