/*
 * Holds one dithering flag for a black-and-white conversion filter and saves it to XML, and loads
 * it back, after the base filter's elements. SaveToXml adds an EnableDithering element holding the
 * boolean's text. LoadFromXml reads the same element and passes the optional flag on to the
 * loader. Validate returns an empty list, so this filter never reports a problem.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy
{
    [Serializable]
    public class ConvertToBw : BaseFilter
    {
        public bool EnableDithering { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = base.SaveToXml(xml);

            var xe2 = xml.CreateElement("EnableDithering");
            xe2.InnerText = EnableDithering.ToString();
            xn.AppendChild(xe2);

            return xn;
        }

        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            EnableDithering = Common.SettingsLoader.LoadBoolean(xn, "EnableDithering", optional);

            return this;
        }

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var result = new List<ValidateResult>();

            return result;
        }
    }
}
