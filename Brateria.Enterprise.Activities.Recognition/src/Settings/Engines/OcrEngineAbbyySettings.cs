/*
 * Holds the ABBYY OCR engine options: processing profile, existing-text logic, dictionary id, four
 * flags and a patterns file. They are appended to the base engine element on save and read after
 * the base load. The dictionary itself is never stored, only its id, and the static
 * GetDictionarySettings event turns that id into a dataset when Dictionary is read.
 */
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
        /// <summary>
        /// Static and shared by all instances; with no subscriber, Dictionary returns null.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDictionarySettings;

        public OcrEngineAbbyySettings()
        {
            // This default remains when the XML has no element for this type, since LoadFromXml
            // then returns early.
            AbbyyProfile = AbbyyProfiles.DocumentConversion_Accuracy;
        }

        public override OcrEngineTypes OcrEngineType => OcrEngineTypes.Abbyy;

        /// <summary>
        /// Name of the ABBYY predefined processing profile.
        /// </summary>
        public AbbyyProfiles AbbyyProfile { get; set; }

        public PreferExistingTextLogic PreferExistingText { get; set; }

        public bool RecognizeGeneratedFiles { get; set; }

        public bool StoreCharInfo { get; set; }

        public bool AllowWordsFromDictionaryOnly { get; set; }

        /// <summary>
        /// ABBYY patterns file used in recognition, alone when UseOcrPatternsFileOnly.
        /// </summary>
        public string OcrPatternsFile { get; set; } = string.Empty;

        public bool UseOcrPatternsFileOnly { get; set; }

        public Guid DictionaryId { get; set; }

        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public BaseDataset Dictionary
        {
            // The setter keeps only the id; assigning null stores Guid.Empty.
            get => GetDictionarySettings?.Invoke(DictionaryId);
            set => DictionaryId = value?.Id ?? Guid.Empty;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = base.SaveToXml(xml);
            var el = xml.CreateElement(nameof(AbbyyProfile));
            // The profile goes out as its enum name while PreferExistingText goes out as an
            // integer; each is read back the same way.
            el.InnerText = AbbyyProfile.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(PreferExistingText));
            el.InnerText = ((int)PreferExistingText).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(DictionaryId));
            el.InnerText = DictionaryId.ToString();
            x.AppendChild(el);
            // The four flags are written as the bool text True or False.
            foreach (var (name, value) in new[] { (nameof(RecognizeGeneratedFiles), RecognizeGeneratedFiles), (nameof(StoreCharInfo), StoreCharInfo), (nameof(AllowWordsFromDictionaryOnly), AllowWordsFromDictionaryOnly), (nameof(UseOcrPatternsFileOnly), UseOcrPatternsFileOnly) })
            {
                el = xml.CreateElement(name);
                el.InnerText = value.ToString();
                x.AppendChild(el);
            }
            el = xml.CreateElement(nameof(OcrPatternsFile));
            el.InnerText = OcrPatternsFile;
            x.AppendChild(el);
            return x;
        }

        public override OcrEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            // Without an element named after this type, all values stay as they are, e.g. a new
            // instance keeps DocumentConversion_Accuracy.
            if (xnThisNode == null)
                return this;
            // The caller's optional flag is passed here, and Enum.Parse throws on an empty or
            // unknown name, so a present element needs a valid profile name.
            AbbyyProfile = Enum.Parse<AbbyyProfiles>(SettingsLoader.LoadString(xnThisNode, nameof(AbbyyProfile), optional));
            PreferExistingText = (PreferExistingTextLogic)SettingsLoader.LoadInteger(xnThisNode, nameof(PreferExistingText), true);
            DictionaryId = SettingsLoader.LoadGuid(xnThisNode, nameof(DictionaryId), true);
            RecognizeGeneratedFiles = SettingsLoader.LoadBoolean(xnThisNode, nameof(RecognizeGeneratedFiles), true);
            StoreCharInfo = SettingsLoader.LoadBoolean(xnThisNode, nameof(StoreCharInfo), true);
            AllowWordsFromDictionaryOnly = SettingsLoader.LoadBoolean(xnThisNode, nameof(AllowWordsFromDictionaryOnly), true);
            UseOcrPatternsFileOnly = SettingsLoader.LoadBoolean(xnThisNode, nameof(UseOcrPatternsFileOnly), true);
            OcrPatternsFile = SettingsLoader.LoadString(xnThisNode, nameof(OcrPatternsFile), true);
            return this;
        }
    }
}
