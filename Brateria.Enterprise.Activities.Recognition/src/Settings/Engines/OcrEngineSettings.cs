using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// Settings of the engine an OCR profile runs on. OcrSettings creates the subclass that
    /// matches its OcrEngineType and writes it as a child element named after the type.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(OcrEngineAbbyySettings))]
    [XmlInclude(typeof(OcrEngineExistingTextSettings))]
    public abstract class OcrEngineSettings
    {
        protected OcrEngineSettings()
        {
            MaxProcessors = 1;
            Languages = new List<OcrLanguages>();
        }

        /// <summary>
        /// Number of processes the engine may use at once.
        /// </summary>
        public int MaxProcessors { get; set; }

        public abstract OcrEngineTypes OcrEngineType { get; }

        /// <summary>
        /// Normalises the recognised text (e.g. typographic quotes and dashes to plain ones).
        /// </summary>
        public bool IsNormalizeText { get; set; }

        /// <summary>
        /// Characters that never separate words.
        /// </summary>
        public string WordSepExcludedChars { get; set; }

        public WordSepLogic WordSepLogic { get; set; }

        /// <summary>
        /// Recognition languages.
        /// </summary>
        public List<OcrLanguages> Languages { get; set; }

        /// <summary>
        /// The languages the engine can recognise.
        /// </summary>
        [XmlIgnore]
        public virtual List<OcrLanguages> SupportedLanguages => Enum.GetValues<OcrLanguages>().ToList();

        public bool OptimizeAmounts { get; set; }

        public bool IgnoreSeparators { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().Name);
            var el = xml.CreateElement(nameof(MaxProcessors));
            el.InnerText = MaxProcessors.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(IsNormalizeText));
            el.InnerText = IsNormalizeText.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(WordSepExcludedChars));
            el.InnerText = WordSepExcludedChars;
            x.AppendChild(el);
            foreach (var (name, value) in new[] { (nameof(WordSepLogic), ((int)WordSepLogic).ToString()), (nameof(Languages), string.Join(";", Languages)), (nameof(OptimizeAmounts), OptimizeAmounts.ToString()), (nameof(IgnoreSeparators), IgnoreSeparators.ToString()) })
            {
                el = xml.CreateElement(name);
                el.InnerText = value;
                x.AppendChild(el);
            }
            return x;
        }

        public virtual OcrEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            if (xnThisNode == null)
                return this;
            MaxProcessors = SettingsLoader.LoadInteger(xnThisNode, nameof(MaxProcessors), true);
            if (MaxProcessors < 1)
                MaxProcessors = 1;
            IsNormalizeText = SettingsLoader.LoadBoolean(xnThisNode, nameof(IsNormalizeText), true);
            WordSepExcludedChars = SettingsLoader.LoadString(xnThisNode, nameof(WordSepExcludedChars), true);
            WordSepLogic = (WordSepLogic)SettingsLoader.LoadInteger(xnThisNode, nameof(WordSepLogic), true);
            Languages = SettingsLoader.LoadString(xnThisNode, nameof(Languages), true).Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<OcrLanguages>).ToList();
            OptimizeAmounts = SettingsLoader.LoadBoolean(xnThisNode, nameof(OptimizeAmounts), true);
            IgnoreSeparators = SettingsLoader.LoadBoolean(xnThisNode, nameof(IgnoreSeparators), true);
            return this;
        }
    }
}
