/*
 * Settings for a classification outcome, naming a document type by Guid and whether the result is
 * optional. These two values are added to the base XML element as child elements and loaded back
 * through SettingsLoader.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Xml;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeResult : ActivityProcessType
    {

        public Guid DocumentTypeId { get; set; }

        public bool IsOptionalResult { get; set; }

        /// <summary>
        /// Not written by SaveToXml or read by LoadFromXml, so it holds only while the object is in
        /// memory.
        /// </summary>
        public double Confidence { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);

            var xnEntry = xml.CreateElement("DocumentTypeId");
            xnEntry.InnerText = DocumentTypeId.ToString();
            xnMain.AppendChild(xnEntry);

            xnEntry = xml.CreateElement("IsOptionalResult");
            // bool.ToString gives "True" or "False", which LoadBoolean reads back.
            xnEntry.InnerText = IsOptionalResult.ToString();
            xnMain.AppendChild(xnEntry);

            return xnMain;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            DocumentTypeId = SettingsLoader.LoadGuid(xnMain, "DocumentTypeId", optional);
            IsOptionalResult = SettingsLoader.LoadBoolean(xnMain, "IsOptionalResult", optional);

            return this;
        }
    }
}
