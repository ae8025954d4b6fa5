/*
 * Sort-type settings for extraction-field keys; saving and loading defer entirely to the base
 * class, and the only addition is a validation rule.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common;


namespace Brateria.Enterprise.Activities.Sort.Settings.SortType
{
    [Serializable]
    public class SortTypeField : Common.Settings.ActivityProcessTypeField
    {
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            return base.SaveToXml(xml);
        }
        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            return this;
        }

        public override List<Common.Interfaces.ValidateResult> Validate()
        {
            var ret = new List<Common.Interfaces.ValidateResult>();
            // A null, empty or whitespace-only field name is reported as an error.
            if (string.IsNullOrWhiteSpace(this.ExtractionFieldName))
            {
                ret.Add(new Common.Interfaces.ValidateResult("Extractionfield has no valid field set"));
            }
            return ret;
        }
    }
}
