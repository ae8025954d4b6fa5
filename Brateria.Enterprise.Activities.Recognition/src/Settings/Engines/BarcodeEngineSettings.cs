using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// Settings of the engine a barcode profile runs on: the symbologies to look for (the list
    /// starts with the None entry) and the number of processes.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(BarcodeEngineAbbyySettings))]
    [XmlInclude(typeof(BarcodeEngineAsposeSettings))]
    public abstract class BarcodeEngineSettings
    {
        protected BarcodeEngineSettings()
        {
            Types = new List<BarCodeReadType>() { BarCodeReadType.None };
            MaxProcessors = 1;
        }

        public List<BarCodeReadType> Types { get; set; }

        public int MaxProcessors { get; set; }

        public abstract BarcodeEngineTypes BarcodeEngineType { get; }

        /// <summary>
        /// The symbologies the engine can read.
        /// </summary>
        [XmlIgnore]
        public virtual List<BarCodeReadType> SupportedTypes => Enum.GetValues<BarCodeReadType>().Where(p => p != BarCodeReadType.None).ToList();

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().Name);
            var el = xml.CreateElement(nameof(Types));
            el.InnerText = string.Join(";", Types.Select(p => ((int)p).ToString()));
            x.AppendChild(el);
            el = xml.CreateElement(nameof(MaxProcessors));
            el.InnerText = MaxProcessors.ToString();
            x.AppendChild(el);
            return x;
        }

        public virtual BarcodeEngineSettings LoadFromXml(XmlNode xn, bool optional)
        {
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            if (xnThisNode == null)
                return this;
            var types = SettingsLoader.LoadString(xnThisNode, nameof(Types), optional);
            Types = types.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => (BarCodeReadType)int.Parse(p)).ToList();
            // The list always starts with the None entry (the recognition program removes it).
            if (Types.Count == 0 || Types[0] != BarCodeReadType.None)
                Types.Insert(0, BarCodeReadType.None);
            MaxProcessors = Math.Max(1, SettingsLoader.LoadInteger(xnThisNode, nameof(MaxProcessors), true));
            return this;
        }
    }
}
