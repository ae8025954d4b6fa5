using System;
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
        }

        /// <summary>
        /// Number of processes the engine may use at once.
        /// </summary>
        public int MaxProcessors { get; set; }

        public abstract OcrEngineTypes OcrEngineType { get; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().Name);
            var el = xml.CreateElement(nameof(MaxProcessors));
            el.InnerText = MaxProcessors.ToString();
            x.AppendChild(el);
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
            return this;
        }
    }
}
