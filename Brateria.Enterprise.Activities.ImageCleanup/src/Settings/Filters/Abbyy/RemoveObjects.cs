/*
 * Holds the color and mode for an object removal filter and saves both to XML as integers, and
 * loads them back, after the base filter's elements. Validate returns an empty list, so nothing is
 * ever reported.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy
{
    [Serializable]
    public class RemoveObjects : BaseFilter
    {
        public CleanupRemoveObjectsColors Color { get; set; }

        public CleanupRemoveObjectsModes Mode { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = base.SaveToXml(xml);

            var xe2 = xml.CreateElement("Color");
            // Saved as the enum's integer value, so the member order in CleanupRemoveObjectsColors
            // determines what a stored number means.
            xe2.InnerText = ((Int32)Color).ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("Mode");
            xe2.InnerText = ((Int32)Mode).ToString();
            xn.AppendChild(xe2);

            return xn;
        }

        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            // The casts accept any stored integer, so values outside either enum's members load
            // without an error.
            Color = (CleanupRemoveObjectsColors)Common.SettingsLoader.LoadInteger(xn, "Color", optional);
            Mode = (CleanupRemoveObjectsModes)Common.SettingsLoader.LoadInteger(xn, "Mode", optional);

            return this;
        }

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var result = new List<ValidateResult>();

            return result;
        }
    }
}
