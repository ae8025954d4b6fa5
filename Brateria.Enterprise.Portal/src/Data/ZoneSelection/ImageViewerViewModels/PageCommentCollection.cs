/*
 * Carries one set of comment zones together with a high-contrast display flag.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    public class PageCommentCollection
    {
        public IEnumerable<PageCommentZone> Zones { get; set; }

        public bool IsHighContrast { get; set; }
    }
}
