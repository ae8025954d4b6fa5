using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Exposes the region of a zone locator field as an SCRegion object.
/// Exposes the name as defined in the locator toolset.
/// </summary>
public class SCLocatorZoneField
{

    /// <summary>
    /// Set internally by SCLocatorZone.GetFieldByName.
    /// </summary>
    internal IZoneLocatorItem Field;

    /// <summary>
    /// Gets the region associated with the current zone locator field.
    /// </summary>
    public SCRegion Region
    {
        get
        {
            // A new SCRegion is built on each read from the field's coordinates and searchable
            // pages. SCLocator.Region differs: it wraps the locator's region object.
            var reg = new SCRegion()
            {
                LocX = Field.Region.LocX,
                LocY = Field.Region.LocY,
                Width = Field.Region.Width,
                Height = Field.Region.Height,
                SearchablePages = Field.Region.SearchablePages
            };
            return reg;
        }
    }

    /// <summary>
    /// Gets the name associated with the field.
    /// </summary>
    public string Name => Field.Name;
}
