/*
 * Fixed separation strategy that adds a page-range text and a step to the base process type and
 * writes both into its XML element. The defaults are "1-N" and 1, and loading replaces both with
 * the saved values.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Separation.Settings.SeparationType
{
    [System.Serializable]
    public class SeparationTypeFixed : ActivityProcessType
    {
        /// <summary>
        /// 1-N : every page
        /// </summary>
        public string SeparationPages { get; set; }
        public int Step { get; set; }

        /// <summary>
        /// These defaults hold only until LoadFromXml assigns the saved values.
        /// </summary>
        public SeparationTypeFixed()
        {
            SeparationPages = "1-N";
            Step = 1;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnActivityType = base.SaveToXml(xml);
            var xnSeparationPages = xml.CreateElement("SeparationPages");
            xnSeparationPages.InnerText = this.SeparationPages;
            xnActivityType.AppendChild(xnSeparationPages);
            // The variable is reused for the Step element; both children are appended after
            // whatever the base element already holds.
            xnSeparationPages = xml.CreateElement("Step");
            xnSeparationPages.InnerText = this.Step.ToString();
            xnActivityType.AppendChild(xnSeparationPages);
            return xnActivityType;
        }
        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            SeparationPages = SettingsLoader.LoadString(xnMain, "SeparationPages", optional);
            Step = SettingsLoader.LoadInteger(xnMain, "Step", optional);

            return this;
        }

    }

}
