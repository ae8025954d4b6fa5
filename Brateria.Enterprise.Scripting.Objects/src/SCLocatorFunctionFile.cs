using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Represents a file-based locator that retrieves information from function files in a specified root folder.
/// </summary>
/// <remarks>Use this class to access and interact with function files as defined by the underlying locator
/// implementation. The available results depend on the contents of the configured root folder. This type is typically
/// used in scenarios where configuration or logic is distributed across multiple function files, such as plugin or
/// script environments.</remarks>
public class SCLocatorFunctionFile : SCLocator
{
    /// <summary>
    /// Gets or sets the root folder path used for locating and grouping related items.
    /// </summary>
    public string RootFolder 
    {
        // The value lives on the wrapped locator, which must implement IFunctionFileLocator. There
        // is no local copy, so the setter changes the locator itself.
        get => (Locator as IFunctionFileLocator).RootFolder;
        set => (Locator as IFunctionFileLocator).RootFolder = value;
    }

    /// <summary>
    /// Gets a read-only collection of results produced by function file locators.
    /// </summary>
    public IReadOnlyCollection<SCLocatorFunctionFileResult> Results => [.. (Locator as IFunctionFileLocator).Results.Select(p => new SCLocatorFunctionFileResult() { Result = p })];
}
