using System;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    /// <summary>
    /// Profile for barcodes in zones; the zone itself gives the place, so it has no values of its
    /// own beyond the common recognition ones.
    /// </summary>
    [Serializable]
    public class BarcodeZoneSettings : BaseRecognitionSettings
    {
        [XmlIgnore]
        public override object RecogEngineSettings => null;

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType().FullName);
            return SaveRecognitionBaseToXml(xml, x);
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadRecognitionBaseFromXml(xn, optional);
            return this;
        }
    }
}
