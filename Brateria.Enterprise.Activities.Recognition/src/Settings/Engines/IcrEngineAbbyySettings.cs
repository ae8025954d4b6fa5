using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// Settings of the ABBYY engine for hand-printed text (ICR).
    /// </summary>
    [Serializable]
    public class IcrEngineAbbyySettings
    {
        public IcrEngineAbbyySettings()
        {
            MaxProcessors = 1;
        }

        public int MaxProcessors { get; set; }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().Name);
            var el = xml.CreateElement(nameof(MaxProcessors));
            el.InnerText = MaxProcessors.ToString();
            x.AppendChild(el);
            return x;
        }

        public IcrEngineAbbyySettings LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            if (xnThisNode != null)
                MaxProcessors = Math.Max(1, SettingsLoader.LoadInteger(xnThisNode, nameof(MaxProcessors), true));
            return this;
        }
    }
}
