/*
 * Holds a barcode profile: engine settings, quality, page rotations and the id of an OCR profile
 * run with it, and writes and reads them as XML. The BarcodeEngineType setter swaps in a new
 * engine settings object whenever the engine changes. For that reason LoadFromXml sets the type
 * before the engine settings read their own child element. The included OCR profile is kept only
 * as an id and is resolved through a static event that has to be subscribed from outside this
 * class.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Barcode profile: the engine, its settings, and the OCR profile that runs with it. Setting a
    /// different BarcodeEngineType creates the matching engine settings.
    /// </summary>
    [Serializable]
    public class BarcodeSettings : BaseRecognitionSettings
    {
        /// <summary>
        /// Static, so one handler serves every instance. With no subscriber IncludedOcrSettings is
        /// null, and with several subscribers the last handler's result is used.
        /// </summary>
        public static event Func<Guid, BaseRecognitionSettings> GetIncludedOcrSettings;

        public BarcodeSettings()
        {
            // A new profile starts on the Aspose reader, with Types holding only None and
            // MaxProcessors set to 1.
            BarcodeEngineSettings = new BarcodeEngineAsposeSettings();
        }

        /// <summary>
        /// The engine of the engine settings. Setting a different engine replaces the engine
        /// settings with that engine's defaults; setting the current one keeps them.
        /// </summary>
        public BarcodeEngineTypes BarcodeEngineType
        {
            // Falls back to the Aspose reader when the engine settings were set to null.
            get => BarcodeEngineSettings?.BarcodeEngineType ?? BarcodeEngineTypes.AsposeBarCodeReader;
            set
            {
                // Assigning the current engine keeps its settings. Assigning another one, e.g.
                // AbbyyReader over Aspose settings, drops the old Types and MaxProcessors for the
                // new engine's defaults.
                if (BarcodeEngineSettings == null || BarcodeEngineSettings.BarcodeEngineType != value)
                {
                    // Any value outside the two enum members throws, including an out-of-range
                    // integer cast from XML.
                    BarcodeEngineSettings = value switch
                    {
                        BarcodeEngineTypes.AsposeBarCodeReader => new BarcodeEngineAsposeSettings(),
                        BarcodeEngineTypes.AbbyyReader => new BarcodeEngineAbbyySettings(),
                        _ => throw new NotImplementedException("Unknown barcode engine type: " + value)
                    };
                }
            }
        }

        public BarcodeEngineSettings BarcodeEngineSettings { get; set; }

        public BarcodeQualities BarcodeQuality { get; set; }

        /// <summary>
        /// Page rotations (in degrees) under which barcodes are looked for.
        /// </summary>
        public bool IsRotate0 { get; set; } = true;
        public bool IsRotate90 { get; set; }
        public bool IsRotate180 { get; set; }
        public bool IsRotate270 { get; set; }

        [XmlIgnore]
        public override object RecogEngineSettings => BarcodeEngineSettings;

        /// <summary>
        /// OCR profile recognised together with this barcode profile (empty: none).
        /// </summary>
        public Guid IncludedOcrSettingsId { get; set; }

        /// <summary>
        /// Guid.Empty means no included profile and returns null without raising the event.
        /// </summary>
        [XmlIgnore]
        public BaseRecognitionSettings IncludedOcrSettings =>
            IncludedOcrSettingsId == Guid.Empty ? null : GetIncludedOcrSettings?.Invoke(IncludedOcrSettingsId);

        public override bool HasComponentId(Guid id)
        {
            // The included OCR profile counts as a component too, but an empty id never matches.
            return base.HasComponentId(id) || (id != Guid.Empty && id == IncludedOcrSettingsId);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            if (IncludedOcrSettingsId == oldId)
                IncludedOcrSettingsId = newId;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveRecognitionBaseToXml(xml, x);
            var el = xml.CreateElement(nameof(BarcodeEngineType));
            // The engine type is written as its integer, e.g. 1 for AbbyyReader, and read back
            // with a cast.
            el.InnerText = ((int)BarcodeEngineType).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(BarcodeQuality));
            el.InnerText = ((int)BarcodeQuality).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(IncludedOcrSettingsId));
            el.InnerText = IncludedOcrSettingsId.ToString();
            x.AppendChild(el);
            foreach (var (name, value) in new[] { (nameof(IsRotate0), IsRotate0), (nameof(IsRotate90), IsRotate90), (nameof(IsRotate180), IsRotate180), (nameof(IsRotate270), IsRotate270) })
            {
                el = xml.CreateElement(name);
                el.InnerText = value.ToString();
                x.AppendChild(el);
            }
            // The engine settings go last, as a child element named after their short type name,
            // which is the node their LoadFromXml looks for.
            x.AppendChild(BarcodeEngineSettings.SaveToXml(xml));
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadRecognitionBaseFromXml(xn, optional);
            // This must run before the engine settings load: when the saved engine differs, the
            // setter replaces the object, and the replacement then reads its own child element.
            BarcodeEngineType = (BarcodeEngineTypes)SettingsLoader.LoadInteger(xn, nameof(BarcodeEngineType), optional);
            BarcodeQuality = (BarcodeQualities)SettingsLoader.LoadInteger(xn, nameof(BarcodeQuality), true);
            IncludedOcrSettingsId = SettingsLoader.LoadGuid(xn, nameof(IncludedOcrSettingsId), true);
            // IsRotate0 stays true when its element is absent, so XML saved without rotation flags
            // still searches upright pages; the other angles have no such rule.
            IsRotate0 = xn.SelectSingleNode(nameof(IsRotate0)) == null || SettingsLoader.LoadBoolean(xn, nameof(IsRotate0), true);
            IsRotate90 = SettingsLoader.LoadBoolean(xn, nameof(IsRotate90), true);
            IsRotate180 = SettingsLoader.LoadBoolean(xn, nameof(IsRotate180), true);
            IsRotate270 = SettingsLoader.LoadBoolean(xn, nameof(IsRotate270), true);
            BarcodeEngineSettings.LoadFromXml(xn, optional);
            return this;
        }
    }
}
