/*
 * Holds a noise model and a large-characters flag for a noise removal filter and saves them to
 * XML, and loads them back, after the base filter's elements. Validate returns an empty list, so
 * nothing is ever reported.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy
{
    [Serializable]
    public class NoiseRemoval : BaseFilter
    {
        public CleanupNoiseModels NoiseModel { get; set; }

        public bool HasLargeCharacters { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = base.SaveToXml(xml);

            var xe2 = xml.CreateElement("NoiseModel");
            // The enum is written as its integer value, so renaming members keeps saved files
            // loadable but reordering them changes what those files mean.
            xe2.InnerText = ((Int32)NoiseModel).ToString();
            xn.AppendChild(xe2);

            xe2 = xml.CreateElement("HasLargeCharacters");
            xe2.InnerText = HasLargeCharacters.ToString();
            xn.AppendChild(xe2);

            return xn;
        }

        public override BaseFilter LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            // The cast accepts any integer, so a value outside the enum's two members loads
            // without error.
            NoiseModel = (CleanupNoiseModels)Common.SettingsLoader.LoadInteger(xn, "NoiseModel", optional);
            HasLargeCharacters = Common.SettingsLoader.LoadBoolean(xn, "HasLargeCharacters", optional);

            return this;
        }

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var result = new List<ValidateResult>();

            return result;
        }
    }
}
