/*
 * Settings for a classification condition on a document's origin. One OriginTypes value is stored
 * as an integer child element of the base XML element.
 */
using System;
using Brateria.Enterprise.Common;
using System.Xml;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeOrigin  : ActivityProcessType
    {

        public OriginTypes OriginType { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);
            
            var xnEntry = xml.CreateElement("OriginType");
            // The enum is written as its numeric value, not its name.
            xnEntry.InnerText = ((int)OriginType).ToString();
            xnMain.AppendChild(xnEntry);

            return xnMain;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // The loaded integer is cast without a range check, so values outside OriginTypes are
            // kept as they are.
            OriginType = (OriginTypes)SettingsLoader.LoadInteger(xnMain, "OriginType", optional);

            return this;
        }
    }
}
