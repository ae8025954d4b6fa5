/*
 * OMR zone profile holding a fill threshold and a check-mark type. SaveToXml writes the base
 * recognition fields, then both values as integer child elements; LoadFromXml reads them back in
 * that order.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Recognition.Contracts.Configuration;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Profile for check marks (OMR) in zones: a mark counts when at least MinFillPerc of the zone
    /// is filled.
    /// </summary>
    [Serializable]
    public class OmrSettings : BaseRecognitionSettings
    {
        public OmrSettings()
        {
            // Default threshold of 20 percent, kept when the profile is created rather than
            // loaded.
            MinFillPerc = 20;
        }

        public int MinFillPerc { get; set; }

        public RecognitionCheckmarkType CheckmarkType { get; set; }

        /// <summary>
        /// An OMR profile carries no separate engine settings object.
        /// </summary>
        [XmlIgnore]
        public override object RecogEngineSettings => null;

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveRecognitionBaseToXml(xml, x);
            var el = xml.CreateElement(nameof(MinFillPerc));
            el.InnerText = MinFillPerc.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(CheckmarkType));
            el.InnerText = ((int)CheckmarkType).ToString();
            x.AppendChild(el);
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadRecognitionBaseFromXml(xn, optional);
            // MinFillPerc passes the caller's optional flag, while CheckmarkType always passes
            // true.
            MinFillPerc = SettingsLoader.LoadInteger(xn, nameof(MinFillPerc), optional);
            CheckmarkType = (RecognitionCheckmarkType)SettingsLoader.LoadInteger(xn, nameof(CheckmarkType), true);
            return this;
        }
    }
}
