/*
 * A serializable zone to remove, holding an OcrLine and the IsPreventZoneShrinking flag.
 */
using Brateria.Enterprise.Common.Structures;
using System;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Common
{
    [Serializable]
    public class RemovalZone
    {
        public OcrLine Line { get; set; }
        public bool IsPreventZoneShrinking { get; set; }
    }
}
