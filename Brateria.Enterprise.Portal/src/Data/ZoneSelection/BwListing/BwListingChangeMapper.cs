using Brateria.Enterprise.Activities.ZoneSelection.BwListing;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.BwListing
{

    internal static class BwListingChangeMapper
    {
        /// <summary>
        /// Flattens the temp items with the given action into one preselected change per
        /// alternative. Description values are carried only for RefusalGroundChanged and are null otherwise.
        /// Null input or null Alternatives add nothing, and a missing document yields the name
        /// "Unknown".
        /// </summary>
        internal static List<BwListingChange> GetChangesFromTemp(
            IEnumerable<BwListResultItem>? tempChanges,
            BwListResultItem.Actions action)
        {
            var changes = new List<BwListingChange>();

            if (tempChanges == null)
                return changes;

            foreach (var item in tempChanges.Where(t => t.Action == action))
            {
                if (item.Alternatives != null)
                {
                    foreach (var alt in item.Alternatives)
                    {
                        changes.Add(new BwListingChange
                        {
                            IsSelected = true,
                            DocumentName = item.Document?.UserFileName ?? "Unknown",
                            Alternative = alt,
                            ExistingDescriptionValue = action == BwListResultItem.Actions.RefusalGroundChanged ? item.ExistingDescriptionValue : null,
                            NewDescriptionValue = action == BwListResultItem.Actions.RefusalGroundChanged ? item.NewDescriptionValue : null,
                        });
                    }
                }
            }

            return changes;
        }
    }
}
