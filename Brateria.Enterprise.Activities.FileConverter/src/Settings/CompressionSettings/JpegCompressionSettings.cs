/*
 * Adds nothing to the base compression settings. Saving and loading only call the base, so the
 * output differs only in its root element, which is named after this type's full name.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings
{
    [Serializable]
    public class JpegCompressionSettings : BaseCompressionSettings
    {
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
