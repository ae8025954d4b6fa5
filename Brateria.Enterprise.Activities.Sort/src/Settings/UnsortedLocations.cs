/*
 * Where documents left out of the sort are placed; stored as integers in XML.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Sort.Settings
{
    public enum UnsortedLocations
    {
        [Description("After sorted documents")]
        After,
        [Description("Before sorted documents")]
        Before,
    }
}
