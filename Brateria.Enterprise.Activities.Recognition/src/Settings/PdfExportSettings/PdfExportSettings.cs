using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings
{
    /// <summary>
    /// PDF export profile: the way the PDF is written and that way's settings. Setting a different
    /// PdfExportType creates the matching type settings.
    /// </summary>
    [Serializable]
    public class PdfExportSettings : SettingsProfile
    {
        public PdfExportSettings()
        {
            PdfExportTypeSettings = new PdfExportTypeStandardSettings();
        }

        /// <summary>
        /// The way of the type settings. Setting a different way replaces the type settings with
        /// that way's defaults; setting the current one keeps them.
        /// </summary>
        public PdfExportTypes PdfExportType
        {
            get => PdfExportTypeSettings is PdfExportTypeAbbyySettings ? PdfExportTypes.Abbyy : PdfExportTypes.Aspose;
            set
            {
                if (PdfExportTypeSettings == null || PdfExportType != value)
                {
                    PdfExportTypeSettings = value switch
                    {
                        PdfExportTypes.Aspose => new PdfExportTypeStandardSettings(),
                        PdfExportTypes.Abbyy => new PdfExportTypeAbbyySettings(),
                        _ => throw new NotImplementedException("Unknown pdf export type: " + value)
                    };
                }
            }
        }

        public PdfExportTypeSettings PdfExportTypeSettings { get; set; }

        public override bool HasComponentId(Guid id)
        {
            return id != Guid.Empty && PdfExportTypeSettings.OcrSettingsId == id;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (PdfExportTypeSettings.OcrSettingsId == oldId)
                PdfExportTypeSettings.OcrSettingsId = newId;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveBaseToXml(xml, x);
            var el = xml.CreateElement(nameof(PdfExportType));
            el.InnerText = ((int)PdfExportType).ToString();
            x.AppendChild(el);
            x.AppendChild(PdfExportTypeSettings.SaveToXml(xml));
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            PdfExportType = (PdfExportTypes)SettingsLoader.LoadInteger(xn, nameof(PdfExportType), optional);
            PdfExportTypeSettings.LoadFromXml(xn, optional);
            return this;
        }
    }
}
