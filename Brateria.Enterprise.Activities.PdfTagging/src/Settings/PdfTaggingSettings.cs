/*
 * Defines the settings profile for PDF tagging, which holds a single engine choice. SaveToXml
 * writes the base profile settings first and then adds a PdfTaggingType child. LoadFromXml reads
 * them back in the same order, so both methods must keep the same element name.
 */
using System;
using Brateria.Enterprise.Common.Settings;
using System.Xml;
using Brateria.Enterprise.Common;
using System.ComponentModel;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.PdfTagging.Settings
{
    public enum PdfTaggingTypes
    {
        [Description("Standard")]
        FoxitPdf = 0,
    }

    [Serializable]
    public class PdfTaggingSettings : SettingsProfile
    {
        [ConfigurationHelp("Selects the engine used to add accessibility structure tags to PDF documents.")]
        public PdfTaggingTypes PdfTaggingType { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type, so a subclass saves under its own full
            // name.
            var xnMain = xml.CreateElement(this.GetType().FullName);

            xnMain = SaveBaseToXml(xml, xnMain);

            var xSave = xml.CreateElement("PdfTaggingType");
            // The engine is stored as its number, so FoxitPdf is written as 0.
            xSave.InnerText = ((int) PdfTaggingType).ToString();
            xnMain.AppendChild(xSave);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode? xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);

            PdfTaggingType = (PdfTaggingTypes) SettingsLoader.LoadInteger(xnMain, "PdfTaggingType", optional);

            return this;
        }
    }
}
