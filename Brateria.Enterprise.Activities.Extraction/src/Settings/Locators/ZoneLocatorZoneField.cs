/*
 * Zone locator field that adds nothing to the base class except setting Type to Zone.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

[Serializable]
public class ZoneLocatorZoneField : ZoneLocatorItem
{
    public ZoneLocatorZoneField()
    {
        Type = ZoneLocatorFieldTypes.Zone;
    }



}
