/*
 * Saves and loads like the base compression settings, with the root element named after this type.
 * Its own compression enum uses numbers that differ from the color and mono integer codes: for
 * example, None is 3 here but 0 there.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings
{
    [Serializable]
    public class TifCompressionSettings : BaseCompressionSettings
    {
        public enum CompressionTypes
        {
            Ccitt3 = 0,
            Ccitt4 = 1,
            Lzw = 2,
            None = 3,
            Rle = 4
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            return this;
        }
    }
}
