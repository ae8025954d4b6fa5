/*
 * Declares the ICR engine choice and the base of its engine settings: processor count and
 * languages. These are saved in a child element named after the runtime type, so each subclass
 * appends its own values to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// The engine an ICR profile runs on, stored as an integer.
    /// </summary>
    public enum IcrEngineTypes
    {
        /// <summary>
        /// The only member, at 0, which is also the enum's default.
        /// </summary>
        [Description("Advanced ICR (ABBYY)")]
        Abbyy = 0
    }

    /// <summary>
    /// Settings of the engine an ICR profile runs on. IcrSettings writes them as a child element
    /// named after the type.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(IcrEngineAbbyySettings))]
    public abstract class IcrEngineSettings
    {
        protected IcrEngineSettings()
        {
            MaxProcessors = 1;
            Languages = new List<OcrLanguages>();
        }

        public abstract IcrEngineTypes EngineType { get; }

        public int MaxProcessors { get; set; }

        public List<OcrLanguages> Languages { get; set; }

        /// <summary>
        /// Every OcrLanguages value counts as supported; none is left out the way the barcode None
        /// is.
        /// </summary>
        [XmlIgnore]
        public virtual List<OcrLanguages> SupportedLanguages => Enum.GetValues<OcrLanguages>().ToList();

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().Name);
            var el = xml.CreateElement(nameof(MaxProcessors));
            el.InnerText = MaxProcessors.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(Languages));
            // string.Join writes the language enum names separated by semicolons, and LoadFromXml
            // parses them back by name, so renaming a member makes older saved text unreadable.
            el.InnerText = string.Join(";", Languages);
            x.AppendChild(el);
            return x;
        }

        public virtual IcrEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            if (xnThisNode != null)
            {
                // Values below 1, such as 0 or -3, are raised to 1.
                MaxProcessors = Math.Max(1, SettingsLoader.LoadInteger(xnThisNode, nameof(MaxProcessors), true));
                // Unknown language names make Enum.Parse throw; an empty element gives an empty
                // list.
                Languages = SettingsLoader.LoadString(xnThisNode, nameof(Languages), true).Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<OcrLanguages>).ToList();
            }
            return this;
        }
    }
}
