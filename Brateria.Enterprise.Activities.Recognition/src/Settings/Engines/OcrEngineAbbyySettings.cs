using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// Settings of the ABBYY FineReader engine. The dictionary is looked up through the static
    /// event the document process wires.
    /// </summary>
    [Serializable]
    public class OcrEngineAbbyySettings : OcrEngineSettings
    {
        public static event Func<Guid, BaseDataset> GetDictionarySettings;

        public OcrEngineAbbyySettings()
        {
            Languages = new List<string>();
            AbbyyProfile = "DocumentConversion_Accuracy";
        }

        public override OcrEngineTypes OcrEngineType => OcrEngineTypes.Abbyy;

        /// <summary>
        /// Name of the ABBYY predefined processing profile.
        /// </summary>
        public string AbbyyProfile { get; set; }

        /// <summary>
        /// Recognition languages by their ABBYY names.
        /// </summary>
        public List<string> Languages { get; set; }

        public bool PreferExistingText { get; set; }

        public Guid DictionaryId { get; set; }

        [XmlIgnore]
        public BaseDataset Dictionary => GetDictionarySettings?.Invoke(DictionaryId);

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = base.SaveToXml(xml);
            var el = xml.CreateElement(nameof(AbbyyProfile));
            el.InnerText = AbbyyProfile;
            x.AppendChild(el);
            el = xml.CreateElement(nameof(Languages));
            el.InnerText = string.Join(";", Languages);
            x.AppendChild(el);
            el = xml.CreateElement(nameof(PreferExistingText));
            el.InnerText = PreferExistingText.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(DictionaryId));
            el.InnerText = DictionaryId.ToString();
            x.AppendChild(el);
            return x;
        }

        public override OcrEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            if (xnThisNode == null)
                return this;
            AbbyyProfile = SettingsLoader.LoadString(xnThisNode, nameof(AbbyyProfile), optional);
            Languages = new List<string>(SettingsLoader.LoadString(xnThisNode, nameof(Languages), optional).Split(';', StringSplitOptions.RemoveEmptyEntries));
            PreferExistingText = SettingsLoader.LoadBoolean(xnThisNode, nameof(PreferExistingText), true);
            DictionaryId = SettingsLoader.LoadGuid(xnThisNode, nameof(DictionaryId), true);
            return this;
        }
    }
}
