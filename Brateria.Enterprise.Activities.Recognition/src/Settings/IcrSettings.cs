using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Profile for hand-printed text (ICR) in zones; it runs on the ABBYY engine only.
    /// </summary>
    [Serializable]
    public class IcrSettings : BaseRecognitionSettings
    {
        public IcrSettings()
        {
            EngineSettings = new IcrEngineAbbyySettings();
        }

        /// <summary>
        /// The engine of the engine settings; setting a different engine creates its settings.
        /// </summary>
        public IcrEngineTypes EngineType
        {
            get => EngineSettings?.EngineType ?? IcrEngineTypes.Abbyy;
            set
            {
                if (EngineSettings == null || EngineSettings.EngineType != value)
                    EngineSettings = new IcrEngineAbbyySettings();
            }
        }

        public IcrEngineSettings EngineSettings { get; set; }

        [XmlIgnore]
        public override object RecogEngineSettings => EngineSettings;

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveRecognitionBaseToXml(xml, x);
            x.AppendChild(EngineSettings.SaveToXml(xml));
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadRecognitionBaseFromXml(xn, optional);
            EngineSettings.LoadFromXml(xn, optional);
            return this;
        }
    }
}
