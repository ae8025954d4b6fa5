/*
 * Media-based separation strategy with no settings of its own; saving and loading only pass
 * through to the base process type, so its element holds just the base fields.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Separation.Settings.SeparationType
{
    [System.Serializable]
    public class SeparationTypeMedia : ActivityProcessType
    {
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnActivityType = base.SaveToXml(xml);
            return xnActivityType;
        }
        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            return this;
        }
    }
}
