using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings
{
    /// <summary>
    /// Settings of one way of writing a PDF. The OCR profile whose text goes into the PDF is found
    /// through the static event the profiles collection wires.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(PdfExportTypeStandardSettings))]
    [XmlInclude(typeof(PdfExportTypeAbbyySettings))]
    public abstract class PdfExportTypeSettings
    {
        public static event Func<Guid, BaseRecognitionSettings> GetOcrSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        public Guid OcrSettingsId { get; set; }

        [XmlIgnore]
        public BaseRecognitionSettings OcrSettings => OcrSettingsId == Guid.Empty ? null : GetOcrSettings?.Invoke(OcrSettingsId);

        public PdfComplianceFormats PdfComplianceFormat { get; set; }

        /// <summary>
        /// The way of writing these settings belong to; each subclass sets its own.
        /// </summary>
        [XmlIgnore]
        public PdfExportTypes PdfExportType { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().Name);
            var el = xml.CreateElement(nameof(OcrSettingsId));
            el.InnerText = OcrSettingsId.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(PdfComplianceFormat));
            el.InnerText = ((int)PdfComplianceFormat).ToString();
            x.AppendChild(el);
            return x;
        }

        public virtual PdfExportTypeSettings LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            if (xnThisNode == null)
                return this;
            LoadValues(xnThisNode, optional);
            return this;
        }

        protected virtual void LoadValues(XmlNode xn, bool optional)
        {
            OcrSettingsId = SettingsLoader.LoadGuid(xn, nameof(OcrSettingsId), true);
            PdfComplianceFormat = (PdfComplianceFormats)SettingsLoader.LoadInteger(xn, nameof(PdfComplianceFormat), true);
        }
    }
}
