/*
 * Holds a barcode zone profile: the common recognition values plus a list of symbologies, saved as
 * one semicolon-separated element of integer codes and without engine settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Profile for barcodes in zones; the zone itself gives the place, the profile the symbologies
    /// to look for.
    /// </summary>
    [Serializable]
    public class BarcodeZoneSettings : BaseRecognitionSettings
    {
        [XmlIgnore]
        public override object RecogEngineSettings => null;

        /// <summary>
        /// Unlike the engine settings' list, this one starts empty and gets no None entry on load.
        /// </summary>
        public List<BarCodeReadType> Types { get; set; } = new List<BarCodeReadType>();

        [XmlIgnore]
        public List<BarCodeReadType> SupportedTypes => Enum.GetValues<BarCodeReadType>().Where(p => p != BarCodeReadType.None).ToList();

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            x = SaveRecognitionBaseToXml(xml, x);
            var el = xml.CreateElement(nameof(Types));
            // E.g. Code128 and QR are written as "2;9".
            el.InnerText = string.Join(";", Types.Select(p => ((int)p).ToString()));
            x.AppendChild(el);
            return x;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadRecognitionBaseFromXml(xn, optional);
            // RemoveEmptyEntries turns an empty element into an empty list; a part that is not an
            // integer makes int.Parse throw.
            Types = SettingsLoader.LoadString(xn, nameof(Types), true).Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => (BarCodeReadType)int.Parse(p)).ToList();
            return this;
        }
    }
}
