/*
 * Holds settings for one group of locator fields, namely its index, name, X and Y distances and
 * the minimum count of fields to be found, and writes and reads them as a Group XML element.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class DatabaseLocatorGroup : IDatabaseLocatorGroup
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public int DistanceX { get; set; }

        public int DistanceY { get; set; }

        public int MinFieldsFound { get; set; }

        /// <summary>
        /// Defaults apply only to new instances; a group loaded from XML gets its values from
        /// LoadFromXml instead.
        /// </summary>
        public DatabaseLocatorGroup()
        {
            DistanceX = 10;
            DistanceY = 10;
            MinFieldsFound = 2;
        }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // Child element names match the keys LoadFromXml reads, so both must change together.
            XmlElement xmlEntityTag = xml.CreateElement("Group");
            XmlElement xmlEntityChildTag = xml.CreateElement("Index"); xmlEntityChildTag.InnerText = this.Index.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("Name"); xmlEntityChildTag.InnerText = this.Name; xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("DistanceX"); xmlEntityChildTag.InnerText = this.DistanceX.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("DistanceY"); xmlEntityChildTag.InnerText = this.DistanceY.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("MinFieldsFound"); xmlEntityChildTag.InnerText = this.MinFieldsFound.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            return xmlEntityTag;
        }

        public virtual DatabaseLocatorGroup LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Every constructor default is overwritten here with what SettingsLoader returns, and
            // the method returns this as a DatabaseLocatorGroup.
            this.Index = SettingsLoader.LoadInteger(xnMain, "Index", optional);
            this.Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            this.DistanceX = SettingsLoader.LoadInteger(xnMain, "DistanceX", optional);
            this.DistanceY = SettingsLoader.LoadInteger(xnMain, "DistanceY", optional);
            this.MinFieldsFound = SettingsLoader.LoadInteger(xnMain, "MinFieldsFound", optional);
            return this;
        }
    }
}
