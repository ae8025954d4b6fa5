/*
 * Holds seven yes-or-no switches for the inventory update action. Each switch is saved as a child
 * element named after the property, holding the boolean's string form, inside the element the base
 * class names after this type. Each is read back as optional, so elements absent from the XML do
 * not fail the load. Validation and the copy-paste hooks keep the base class defaults.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Inventory.Settings
{
    [Serializable]
    public class InventoryUpdateSettings : InventoryActionSettings
    {
        public bool UpdateOrfFile { get; set; }
        public bool UpdateMarkdownFile { get; set; }
        public bool UpdateMetadataProps { get; set; }
        public bool UpdateDocumentType { get; set; }
        public bool UpdateHash { get; set; }
        public bool UpdateExactDuplicates { get; set; }
        public bool UpdateDossierManager { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);
            AppendElement(xml, xnMain, nameof(UpdateOrfFile), UpdateOrfFile.ToString());
            AppendElement(xml, xnMain, nameof(UpdateMarkdownFile), UpdateMarkdownFile.ToString());
            AppendElement(xml, xnMain, nameof(UpdateMetadataProps), UpdateMetadataProps.ToString());
            AppendElement(xml, xnMain, nameof(UpdateDocumentType), UpdateDocumentType.ToString());
            AppendElement(xml, xnMain, nameof(UpdateHash), UpdateHash.ToString());
            AppendElement(xml, xnMain, nameof(UpdateExactDuplicates), UpdateExactDuplicates.ToString());
            AppendElement(xml, xnMain, nameof(UpdateDossierManager), UpdateDossierManager.ToString());
            return xnMain;
        }

        public override InventoryActionSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The optional argument is ignored, and every flag is loaded as optional.
            UpdateOrfFile = SettingsLoader.LoadBoolean(xnMain, nameof(UpdateOrfFile), true);
            UpdateMarkdownFile = SettingsLoader.LoadBoolean(xnMain, nameof(UpdateMarkdownFile), true);
            UpdateMetadataProps = SettingsLoader.LoadBoolean(xnMain, nameof(UpdateMetadataProps), true);
            UpdateDocumentType = SettingsLoader.LoadBoolean(xnMain, nameof(UpdateDocumentType), true);
            UpdateHash = SettingsLoader.LoadBoolean(xnMain, nameof(UpdateHash), true);
            UpdateExactDuplicates = SettingsLoader.LoadBoolean(xnMain, nameof(UpdateExactDuplicates), true);
            UpdateDossierManager = SettingsLoader.LoadBoolean(xnMain, nameof(UpdateDossierManager), true);
            return this;
        }

        /// <summary>
        /// Creates one named child element under the parent; a null value is written as empty text.
        /// </summary>
        private static void AppendElement(XmlDocument xml, XmlElement parent, string name, string value)
        {
            var element = xml.CreateElement(name);
            element.InnerText = value ?? string.Empty;
            parent.AppendChild(element);
        }
    }
}
