/*
 * Settings for the LZW_Contrast predefined process, holding four integers. The constructor fixes
 * the type and the defaults that apply when PredefinedProcessType switches to LZW_Contrast.
 * SaveToXml adds the four values as children of the base element named after the runtime type.
 * LoadFromXml is given the parent element, finds that same child by type name and overwrites all
 * four values.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Predefined
{
    [Serializable]
    public class PredefLzwContrast : PredefinedProcess
    {
        public PredefLzwContrast()
        {
            PredefinedProcessType = PredefinedProcessTypes.LZW_Contrast;
            Contrast = 50;
            MidPoint = 65;
            CompressionQuality = 30;
            Depth = 1;
        }

        /// <summary>
        /// True, unlike the base default.
        /// </summary>
        public override bool HasSettings => true;

        public int Contrast { get; set; }

        public int MidPoint { get; set; }

        public int CompressionQuality { get; set; }

        public int Depth { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {


            XmlElement x = base.SaveToXml(xml);

            // The values are written in the order Contrast, MidPoint, Depth, CompressionQuality,
            // while loading reads by element name, so the different order there does not matter.
            var el = xml.CreateElement(nameof(Contrast));
            el.InnerText =Contrast.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(MidPoint));
            el.InnerText = MidPoint.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(Depth));
            el.InnerText = Depth.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(CompressionQuality));

            el.InnerText = CompressionQuality.ToString();
            x.AppendChild(el);

            return x;
        }
        public override PredefinedProcess LoadFromXml(XmlNode xnMain, bool optional)
        {
            var xnThisNode = xnMain.SelectSingleNode(GetType().Name);
            Contrast           = SettingsLoader.LoadInteger(xnThisNode, nameof(Contrast), optional);
            MidPoint           = SettingsLoader.LoadInteger(xnThisNode, nameof(MidPoint), optional);
            CompressionQuality = SettingsLoader.LoadInteger(xnThisNode, nameof(CompressionQuality), optional);
            Depth              = SettingsLoader.LoadInteger(xnThisNode, nameof(Depth), optional);
            return this;
        }
    }
}
