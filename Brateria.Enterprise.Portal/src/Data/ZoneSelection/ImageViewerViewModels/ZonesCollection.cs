/*
 * Bundles the zones shown on a page with the header mode and the selection-mode and high-contrast
 * flags.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    public class ZonesCollection
    {
        public IEnumerable<SelectionZoneZ> Zones { get; set; }

        public ZoneHeaderTypes ZoneHeaderType { get; set; }

        public bool IsModeSelection { get; set; }
        
        public bool IsHighContrast { get; set; }
    }
}
