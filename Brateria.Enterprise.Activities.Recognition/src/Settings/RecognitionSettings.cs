using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Settings of the Recognition activity: which OCR and barcode profiles run on the documents,
    /// what the activity does with them (Logic), and the profiles used around it. Profiles and
    /// locators are found through the static events the profiles collection and the document
    /// process wire.
    /// </summary>
    [Serializable]
    public class RecognitionSettings : SettingsProfile
    {
        public static event Func<Guid, ILocator> GetZoneLocator;
        public static event Func<Guid, ILocator> GetClassLocator;
        public static event Func<Guid, BaseRecognitionSettings> GetOcrSettings;
        public static event Func<Guid, BaseRecognitionSettings> GetBarcodeSettings;
        public static event Func<Guid, PdfExportSettings.PdfExportSettings> GetPdfExportSettings;
        public static event Func<Guid, ZoneRemovalSettings> GetZoneRemovalSettings;
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;

        public RecognitionLogic Logic { get; set; }

        public RecognitionTypes RecognitionType { get; set; }

        public Guid OcrSettingsId { get; set; }
        public Guid BarcodeSettingsId { get; set; }
        public Guid PdfExportSettingsId { get; set; }
        public Guid ZoneLocatorId { get; set; }
        public Guid ClassLocatorId { get; set; }
        public Guid ZoneRemovalSettingsId { get; set; }
        public Guid ImageCleanupAdvancedSettingsId { get; set; }

        /// <summary>
        /// Compresses the PDF more strongly when the pages are merged after recognition.
        /// </summary>
        public bool EnhancedCompression { get; set; }

        [XmlIgnore]
        public BaseRecognitionSettings OcrSettings => Get(GetOcrSettings, OcrSettingsId);
        [XmlIgnore]
        public BaseRecognitionSettings BarcodeSettings => Get(GetBarcodeSettings, BarcodeSettingsId);
        [XmlIgnore]
        public PdfExportSettings.PdfExportSettings PdfExportSettings => Get(GetPdfExportSettings, PdfExportSettingsId);
        [XmlIgnore]
        public ILocator ZoneLocator => Get(GetZoneLocator, ZoneLocatorId);
        [XmlIgnore]
        public ILocator ClassLocator => Get(GetClassLocator, ClassLocatorId);
        [XmlIgnore]
        public ZoneRemovalSettings ZoneRemovalSettings => Get(GetZoneRemovalSettings, ZoneRemovalSettingsId);
        [XmlIgnore]
        public CleanupAdvancedSettings ImageCleanupAdvancedSettings => Get(GetImageCleanupAdvancedSettings, ImageCleanupAdvancedSettingsId);

        public override bool HasComponentId(Guid id)
        {
            return id != Guid.Empty && (id == OcrSettingsId || id == BarcodeSettingsId || id == PdfExportSettingsId || id == ZoneLocatorId
                || id == ClassLocatorId || id == ZoneRemovalSettingsId || id == ImageCleanupAdvancedSettingsId);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (OcrSettingsId == oldId) OcrSettingsId = newId;
            if (BarcodeSettingsId == oldId) BarcodeSettingsId = newId;
            if (PdfExportSettingsId == oldId) PdfExportSettingsId = newId;
            if (ZoneLocatorId == oldId) ZoneLocatorId = newId;
            if (ClassLocatorId == oldId) ClassLocatorId = newId;
            if (ZoneRemovalSettingsId == oldId) ZoneRemovalSettingsId = newId;
            if (ImageCleanupAdvancedSettingsId == oldId) ImageCleanupAdvancedSettingsId = newId;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveBaseToXml(xml, x);
            Append(xml, x, nameof(Logic), ((int)Logic).ToString());
            Append(xml, x, nameof(RecognitionType), ((int)RecognitionType).ToString());
            Append(xml, x, nameof(OcrSettingsId), OcrSettingsId.ToString());
            Append(xml, x, nameof(BarcodeSettingsId), BarcodeSettingsId.ToString());
            Append(xml, x, nameof(PdfExportSettingsId), PdfExportSettingsId.ToString());
            Append(xml, x, nameof(ZoneLocatorId), ZoneLocatorId.ToString());
            Append(xml, x, nameof(ClassLocatorId), ClassLocatorId.ToString());
            Append(xml, x, nameof(ZoneRemovalSettingsId), ZoneRemovalSettingsId.ToString());
            Append(xml, x, nameof(ImageCleanupAdvancedSettingsId), ImageCleanupAdvancedSettingsId.ToString());
            Append(xml, x, nameof(EnhancedCompression), EnhancedCompression.ToString());
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            Logic = (RecognitionLogic)SettingsLoader.LoadInteger(xn, nameof(Logic), true);
            RecognitionType = (RecognitionTypes)SettingsLoader.LoadInteger(xn, nameof(RecognitionType), true);
            OcrSettingsId = SettingsLoader.LoadGuid(xn, nameof(OcrSettingsId), optional);
            BarcodeSettingsId = SettingsLoader.LoadGuid(xn, nameof(BarcodeSettingsId), true);
            PdfExportSettingsId = SettingsLoader.LoadGuid(xn, nameof(PdfExportSettingsId), true);
            ZoneLocatorId = SettingsLoader.LoadGuid(xn, nameof(ZoneLocatorId), true);
            ClassLocatorId = SettingsLoader.LoadGuid(xn, nameof(ClassLocatorId), true);
            ZoneRemovalSettingsId = SettingsLoader.LoadGuid(xn, nameof(ZoneRemovalSettingsId), true);
            ImageCleanupAdvancedSettingsId = SettingsLoader.LoadGuid(xn, nameof(ImageCleanupAdvancedSettingsId), true);
            EnhancedCompression = SettingsLoader.LoadBoolean(xn, nameof(EnhancedCompression), true);
            return this;
        }

        private static T Get<T>(Func<Guid, T> lookup, Guid id) where T : class
        {
            return id == Guid.Empty ? null : lookup?.Invoke(id);
        }

        private static void Append(XmlDocument xml, XmlElement x, string name, string value)
        {
            var el = xml.CreateElement(name);
            el.InnerText = value;
            x.AppendChild(el);
        }
    }
}
