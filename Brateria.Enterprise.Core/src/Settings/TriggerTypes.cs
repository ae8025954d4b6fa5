/*
 * Names the kinds of trigger condition, each carrying a readable Description attribute, with
 * values running contiguously from 0 to 4.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum TriggerTypes
    {
        [Description("Minimum time last modified")]
        MinTimeModified,    //0

        [Description("Trigger without content")]
        TriggerSimple,      //1

        [Description("Trigger with xml content")]
        TriggerXml,          //2

        /// <summary>
        /// Setting 3 explicitly matches the value TriggerXml's successor would get anyway, so no
        /// gap opens before Script.
        /// </summary>
        [Description("File count")]
        FileCount = 3,
        
        /// <summary>
        /// Script is pinned to 4, leaving 3 unused after TriggerXml.
        /// </summary>
        [Description("Script")]
        Script = 4,
    }
}
