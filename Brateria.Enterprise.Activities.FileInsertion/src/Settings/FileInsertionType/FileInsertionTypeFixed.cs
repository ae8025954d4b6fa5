/*
 * Keeps the list of file sources for the fixed insertion type and stores it in the settings XML as
 * a single semicolon-joined string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings.FileInsertionType
{
    [Serializable]
    public class FileInsertionTypeFixed : Brateria.Enterprise.Common.Settings.ActivityProcessType
    {
        public FileInsertionTypeFixed()
        {
            // Starts empty rather than null, so SaveToXml can join it before any load.
            Files = new List<String>();
        }

        /// <summary>
        /// Gets or sets the files.
        /// </summary>
        /// <value>
        /// The files.
        /// </value>
        public List<string> Files { get; set; }

        /// <summary>
        /// Save Settings To Xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            System.Xml.XmlElement xmlOut = base.SaveToXml(xml);

            // Save Properties
            System.Xml.XmlElement XmlElem = xml.CreateElement("Files");
            // An empty list writes an empty element, and an entry that itself contains a semicolon
            // comes back as several entries on load.
            XmlElem.InnerText = String.Join(";", Files);
            xmlOut.AppendChild(XmlElem);
            
            return xmlOut;
        }

        /// <summary>
        /// Load Settings From Xml
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base type loads its shared fields first.
            base.LoadFromXml(xnMain, optional);

            string filesXML = SettingsLoader.LoadString(xnMain, "Files", optional);
            // An empty or null value leaves the current list untouched, so a fresh instance keeps
            // its empty list.
            if (!string.IsNullOrEmpty(filesXML))
            {
                // Empty entries are dropped, so a;;b loads as two files.
                Files = filesXML.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            return this;
        }
    }

}
