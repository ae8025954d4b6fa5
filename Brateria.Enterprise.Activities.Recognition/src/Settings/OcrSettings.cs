using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// OCR profile: the engine, its settings, and the barcode profile that runs with it. Setting a
    /// different OcrEngineType creates the matching engine settings.
    /// </summary>
    [Serializable]
    public class OcrSettings : BaseRecognitionSettings
    {
        public static event Action<BaseDataset, bool> AddDatabaseGlobal;
        public static event Action<BaseDataset> ReplaceDatabaseGlobal;
        public static event Func<Guid, BaseRecognitionSettings> GetIncludedBarcodeSettings;

        public OcrSettings()
        {
            OcrEngineSettings = new OcrEngineExistingTextSettings();
        }

        /// <summary>
        /// The engine of the engine settings. Setting a different engine replaces the engine
        /// settings with that engine's defaults; setting the current one keeps them.
        /// </summary>
        public OcrEngineTypes OcrEngineType
        {
            get => OcrEngineSettings?.OcrEngineType ?? OcrEngineTypes.ExistingText;
            set
            {
                if (OcrEngineSettings == null || OcrEngineSettings.OcrEngineType != value)
                {
                    OcrEngineSettings = value switch
                    {
                        OcrEngineTypes.Abbyy => new OcrEngineAbbyySettings(),
                        OcrEngineTypes.ExistingText => new OcrEngineExistingTextSettings(),
                        _ => throw new NotImplementedException("Unknown ocr engine type: " + value)
                    };
                }
            }
        }

        public OcrEngineSettings OcrEngineSettings { get; set; }

        [XmlIgnore]
        public override object RecogEngineSettings => OcrEngineSettings;

        /// <summary>
        /// Barcode profile recognised together with this OCR profile (empty: none).
        /// </summary>
        public Guid IncludedBarcodeSettingsId { get; set; }

        [XmlIgnore]
        public BaseRecognitionSettings IncludedBarcodeSettings =>
            IncludedBarcodeSettingsId == Guid.Empty ? null : GetIncludedBarcodeSettings?.Invoke(IncludedBarcodeSettingsId);

        /// <summary>
        /// An existing-text profile with this profile's id, name, region and output options, used
        /// where an ABBYY profile is asked for the text a document already holds.
        /// </summary>
        public OcrSettings GenerateOcrSettingsFromOcrSettingsAbbyy(OcrEngineAbbyySettings abbyySettings)
        {
            var settings = new OcrSettings
            {
                Id = Id,
                ProjectId = ProjectId,
                Name = Name,
                IsDefault = IsDefault,
                Region = Region,
                ValidationExportQuality = ValidationExportQuality,
                CreatePreviewImage = CreatePreviewImage,
                WriteDeskewedCoordinates = WriteDeskewedCoordinates,
                IsGenerateMarkdownFile = IsGenerateMarkdownFile,
                ImageCleanupSettingsId = ImageCleanupSettingsId,
                ImageCleanupAdvancedSettingsId = ImageCleanupAdvancedSettingsId,
            };
            settings.OcrEngineSettings.MaxProcessors = abbyySettings?.MaxProcessors ?? 1;
            return settings;
        }

        public override bool HasComponentId(Guid id)
        {
            return base.HasComponentId(id) || (id != Guid.Empty && id == IncludedBarcodeSettingsId);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            if (IncludedBarcodeSettingsId == oldId)
                IncludedBarcodeSettingsId = newId;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveRecognitionBaseToXml(xml, x);
            var el = xml.CreateElement(nameof(OcrEngineType));
            el.InnerText = ((int)OcrEngineType).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(IncludedBarcodeSettingsId));
            el.InnerText = IncludedBarcodeSettingsId.ToString();
            x.AppendChild(el);
            x.AppendChild(OcrEngineSettings.SaveToXml(xml));
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadRecognitionBaseFromXml(xn, optional);
            // Setting the type creates the matching engine settings, which then read their values.
            OcrEngineType = (OcrEngineTypes)SettingsLoader.LoadInteger(xn, nameof(OcrEngineType), optional);
            IncludedBarcodeSettingsId = SettingsLoader.LoadGuid(xn, nameof(IncludedBarcodeSettingsId), true);
            OcrEngineSettings.LoadFromXml(xn, optional);
            return this;
        }
    }
}
