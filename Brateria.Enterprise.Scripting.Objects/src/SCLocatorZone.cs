using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Linq;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Represents a locator for a UI zone, providing methods to retrieve specific fields within the zone.
/// </summary>
/// <remarks>Use this class to locate and interact with fields within a particular zone of the application's user
/// interface. The available fields depend on the configuration of the underlying zone locator. This class is typically
/// used in automated testing or scripting scenarios where precise element identification is required.</remarks>
public class SCLocatorZone : SCLocator
{

    /// <summary>
    /// Retrieves the first field that matches the specified name using a case-insensitive comparison.
    /// </summary>
    /// <param name="fieldName">The name of the field to locate. The search is case-insensitive. Cannot be null or empty.</param>
    /// <returns>An SCLocatorZoneField representing the first field with a name that matches the specified value, ignoring case.</returns>
    /// <exception cref="ScriptException">Thrown if no field with the specified name exists in the zone locator.</exception>
    public SCLocatorZoneField GetFieldByName(string fieldName)
    {
        // The wrapped locator must implement IZoneLocator.
        var loc = Locator as IZoneLocator;
        // Names are compared using invariant-culture case folding. When names differ only in case,
        // the first in locator order wins. A missing name raises a ScriptException naming both the
        // field and the locator.
        var item = loc.Fields.FirstOrDefault(p => p.Name.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase))
            ?? throw new ScriptException($"Field '{fieldName}' does not exist in zone locator '{Name}'");

        return new SCLocatorZoneField()
        {
            Field = item
        };
    }
}
