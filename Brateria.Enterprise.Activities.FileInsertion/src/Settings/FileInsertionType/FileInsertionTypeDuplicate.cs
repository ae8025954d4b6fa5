using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings.FileInsertionType
{
    /// <summary>
    /// Settings for inserting duplicates of existing documents.
    /// </summary>
    [Serializable]
    public class FileInsertionTypeDuplicate : ActivityProcessType
    {

        /// <summary>
        /// Special document type name of all which means any document type
        /// </summary>
        public const string DocumentTypeNameAllType = "--";

        /// <summary>
        /// Gets or sets the name of the document type.
        /// </summary>
        /// <value>
        /// The name of the document type.
        /// </value>
        public string DocumentTypeName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [remove original document].
        /// </summary>
        /// <value>
        /// <c>true</c> if [remove original document]; otherwise, <c>false</c>.
        /// </value>
        public bool RemoveOriginalDoc { get; set; }

        /// <summary>
        /// Save Settings To Xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            System.Xml.XmlElement xmlOut = base.SaveToXml(xml);

            // Save Properties
            System.Xml.XmlElement XmlElem;

            XmlElem = xml.CreateElement("DocumentTypeName");
            XmlElem.InnerText = this.DocumentTypeName;
            xmlOut.AppendChild(XmlElem);

            XmlElem = xml.CreateElement("RemoveOriginalDoc");
            // Written as "True" or "False".
            XmlElem.InnerText = this.RemoveOriginalDoc.ToString();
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
            // Base fields are read first, matching base.SaveToXml.
            base.LoadFromXml(xnMain, optional);

            DocumentTypeName = SettingsLoader.LoadString(xnMain, "DocumentTypeName", optional);
            RemoveOriginalDoc = SettingsLoader.LoadBoolean(xnMain, "RemoveOriginalDoc", optional);

            return this;
        }

        /// <summary>
        /// Validate the Settings
        /// </summary>
        /// <returns></returns>
        public override List<Common.Interfaces.ValidateResult> Validate()
        {
            // Always returns an empty list, so any DocumentTypeName, including null, passes.
            List<Common.Interfaces.ValidateResult> result = new List<Common.Interfaces.ValidateResult>();

            return result;
        }
    }
}
