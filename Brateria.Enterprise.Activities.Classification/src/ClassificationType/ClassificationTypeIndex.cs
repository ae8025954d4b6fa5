/*
 * Settings for a classification condition on an index within a parent. It carries an IndexInParent
 * string and an integer Step, both defaulted in the constructor and stored as child elements of
 * the base XML element. No Validate override appears here.
 */
using System;
using Brateria.Enterprise.Common;
using System.Xml;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeIndex : ActivityProcessType
    {
        /// <summary>
        /// New instances start with IndexInParent "1" and Step 1 until LoadFromXml overwrites them.
        /// </summary>
        public ClassificationTypeIndex()
        {
            IndexInParent = "1";
            Step = 1;
        }


        /// <summary>
        /// Kept as a string and written and read as text, not parsed as a number here.
        /// </summary>
        public string IndexInParent { get; set; }
        public int Step { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);
            
            var xnEntry = xml.CreateElement("IndexInParent");
            xnEntry.InnerText = IndexInParent;
            xnMain.AppendChild(xnEntry);

            xnEntry = xml.CreateElement("Step");
            xnEntry.InnerText = Step.ToString();
            xnMain.AppendChild(xnEntry);

            return xnMain;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            IndexInParent = SettingsLoader.LoadString(xnMain, "IndexInParent", optional);
            // Step is written with ToString and read back through LoadInteger.
            Step = SettingsLoader.LoadInteger(xnMain, "Step", optional);

            return this;
        }
    }
}
