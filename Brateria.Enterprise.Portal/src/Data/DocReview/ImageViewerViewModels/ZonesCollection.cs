/*
 * Groups a list of zones with their display options: a header type that starts at field name, and
 * flags for locking zone moves, selection mode and high contrast.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;

namespace Brateria.Enterprise.Portal.Data.DocReview.ImageViewerViewModels
{
    public class ZonesCollection
    {
        public ZoneHeaderTypes ZoneHeaderType { get; set; } = ZoneHeaderTypes.FieldName;
        public List<SelectionZoneD> Zones { get; set; }
        public bool IsZoneMoveLocked { get; set; }
        public bool IsModeSelection { get; set; }
        public bool IsHighContrast { get; set; }
    }
}
