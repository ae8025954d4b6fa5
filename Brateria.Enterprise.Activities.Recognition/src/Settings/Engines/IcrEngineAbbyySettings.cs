/*
 * Extends the ICR engine settings with a character set, a pattern and a field marking type, stored
 * in the same child element as the base values.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Recognition.Contracts.Configuration;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// Settings of the ABBYY engine for hand-printed text (ICR).
    /// </summary>
    [Serializable]
    public class IcrEngineAbbyySettings : IcrEngineSettings
    {
        public override IcrEngineTypes EngineType => IcrEngineTypes.Abbyy;

        /// <summary>
        /// Characters the hand-printed fields may hold (empty: any).
        /// </summary>
        public string CharSet { get; set; } = string.Empty;

        /// <summary>
        /// Pattern the field's text must match (empty: any).
        /// </summary>
        public string Pattern { get; set; } = string.Empty;

        public RecognitionFieldMarkingType FieldMarkingType { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = base.SaveToXml(xml);
            // All three values are written as text; the marking type goes out as its integer, e.g.
            // "2", and is cast back on load.
            foreach (var (name, value) in new[] { (nameof(CharSet), CharSet), (nameof(Pattern), Pattern), (nameof(FieldMarkingType), ((int)FieldMarkingType).ToString()) })
            {
                var el = xml.CreateElement(name);
                el.InnerText = value;
                x.AppendChild(el);
            }
            return x;
        }

        public override IcrEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            // The base fills MaxProcessors and Languages first; both steps look up the element
            // named after this type.
            base.LoadFromXml(xn, optional);
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            // Without that element the current values stay, so a new instance keeps an empty
            // CharSet and Pattern.
            if (xnThisNode != null)
            {
                CharSet = SettingsLoader.LoadString(xnThisNode, nameof(CharSet), true);
                Pattern = SettingsLoader.LoadString(xnThisNode, nameof(Pattern), true);
                FieldMarkingType = (RecognitionFieldMarkingType)SettingsLoader.LoadInteger(xnThisNode, nameof(FieldMarkingType), true);
            }
            return this;
        }
    }
}
