using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Common part of the recognition profiles (OCR, barcode, ICR, OMR and the zone profiles): the
    /// region of pages to recognise and the image cleanup profiles applied before recognition. The
    /// cleanup profiles are found through the static events the profiles collection wires.
    /// </summary>
    [Serializable]
    public abstract class BaseRecognitionSettings : SettingsProfile
    {
        public static event Func<Guid, CleanupSettings> GetImageCleanupSettings;
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;

        private Guid _imageCleanupSettingsId;
        private Guid _imageCleanupAdvancedSettingsId;

        protected BaseRecognitionSettings()
        {
            Region = new Region();
        }

        /// <summary>
        /// Pages (and part of the page) to recognise.
        /// </summary>
        public Region Region { get; set; }

        /// <summary>
        /// The engine settings of the profile; the subclasses return their engine's settings.
        /// </summary>
        [XmlIgnore]
        public abstract object RecogEngineSettings { get; }

        /// <summary>
        /// Quality of the page images written for validation.
        /// </summary>
        public ValidationExportQualities ValidationExportQuality { get; set; }

        public bool CreatePreviewImage { get; set; }

        /// <summary>
        /// Writes the recognised positions as on the deskewed page.
        /// </summary>
        public bool WriteDeskewedCoordinates { get; set; }

        /// <summary>
        /// Writes a markdown file with the recognised text beside the document.
        /// </summary>
        public bool IsGenerateMarkdownFile { get; set; }

        public Guid ImageCleanupSettingsId
        {
            get => _imageCleanupSettingsId;
            set => _imageCleanupSettingsId = value;
        }

        public Guid ImageCleanupAdvancedSettingsId
        {
            get => _imageCleanupAdvancedSettingsId;
            set => _imageCleanupAdvancedSettingsId = value;
        }

        /// <summary>
        /// Copies of the cleanup profiles, kept with the profile where no profiles collection is
        /// there to look them up (e.g. in the option file of the recognition program).
        /// </summary>
        public CleanupSettings ImageCleanupSettingsStored { get; set; }

        public CleanupAdvancedSettings ImageCleanupAdvancedSettingsStored { get; set; }

        [XmlIgnore]
        public CleanupSettings ImageCleanupSettings
        {
            get
            {
                if (GetImageCleanupSettings != null && _imageCleanupSettingsId != Guid.Empty)
                    return GetImageCleanupSettings(_imageCleanupSettingsId);
                return ImageCleanupSettingsStored;
            }
        }

        [XmlIgnore]
        public CleanupAdvancedSettings ImageCleanupAdvancedSettings
        {
            get
            {
                if (GetImageCleanupAdvancedSettings != null && _imageCleanupAdvancedSettingsId != Guid.Empty)
                    return GetImageCleanupAdvancedSettings(_imageCleanupAdvancedSettingsId);
                return ImageCleanupAdvancedSettingsStored;
            }
        }

        public override bool HasComponentId(Guid id)
        {
            return id != Guid.Empty && (id == _imageCleanupSettingsId || id == _imageCleanupAdvancedSettingsId);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (_imageCleanupSettingsId == oldId)
                _imageCleanupSettingsId = newId;
            if (_imageCleanupAdvancedSettingsId == oldId)
                _imageCleanupAdvancedSettingsId = newId;
        }

        /// <summary>
        /// Writes the base profile values, the region and the cleanup profile ids.
        /// </summary>
        protected XmlElement SaveRecognitionBaseToXml(XmlDocument xml, XmlElement x)
        {
            x = SaveBaseToXml(xml, x);
            x.AppendChild(Region.SaveToXml(xml));
            var el = xml.CreateElement(nameof(ImageCleanupSettingsId));
            el.InnerText = ImageCleanupSettingsId.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(ImageCleanupAdvancedSettingsId));
            el.InnerText = ImageCleanupAdvancedSettingsId.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(ValidationExportQuality));
            el.InnerText = ((int)ValidationExportQuality).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(CreatePreviewImage));
            el.InnerText = CreatePreviewImage.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(WriteDeskewedCoordinates));
            el.InnerText = WriteDeskewedCoordinates.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(IsGenerateMarkdownFile));
            el.InnerText = IsGenerateMarkdownFile.ToString();
            x.AppendChild(el);
            return x;
        }

        protected void LoadRecognitionBaseFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            if (xn.SelectSingleNode("Region") != null)
                Region = new Region().LoadFromXml(xn, optional);
            ImageCleanupSettingsId = SettingsLoader.LoadGuid(xn, nameof(ImageCleanupSettingsId), true);
            ImageCleanupAdvancedSettingsId = SettingsLoader.LoadGuid(xn, nameof(ImageCleanupAdvancedSettingsId), true);
            ValidationExportQuality = (ValidationExportQualities)SettingsLoader.LoadInteger(xn, nameof(ValidationExportQuality), true);
            CreatePreviewImage = SettingsLoader.LoadBoolean(xn, nameof(CreatePreviewImage), true);
            WriteDeskewedCoordinates = SettingsLoader.LoadBoolean(xn, nameof(WriteDeskewedCoordinates), true);
            IsGenerateMarkdownFile = SettingsLoader.LoadBoolean(xn, nameof(IsGenerateMarkdownFile), true);
        }
    }
}
