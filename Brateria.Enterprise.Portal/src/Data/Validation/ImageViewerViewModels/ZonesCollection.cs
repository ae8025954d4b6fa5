/*
 * Bundles a list of selection zones with display options: header type, move lock, selection mode
 * and high contrast.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;

public class ZonesCollection
{
    public List<SelectionZone> Zones { get; set; }
    public ZoneHeaderTypes ZoneHeaderType { get; set; }
    public bool IsZoneMoveLocked { get; set; }
    public bool IsModeSelection { get; set; }
    public bool IsHighContrast { get; set; }

}
