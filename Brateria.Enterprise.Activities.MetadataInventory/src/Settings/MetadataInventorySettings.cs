/*
 * Holds the metadata inventory activity's settings and moves them to and from XML. SaveToXml
 * writes the base profile data and then each value as its own child element, under an element
 * named after the type. LoadFromXml reads the same element names back. The database is kept only
 * as its Guid in _databaseId and is resolved on demand through DatabasesCollection. Validate,
 * StoreItems and the component-id methods all work through that one field.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.MetadataInventory.Settings
{
    // class containing all needed settings of the metadata inventory activity
    [Serializable]
    public class MetadataInventorySettings : SettingsProfile
    {
        /// <summary>
        /// Backing field shared by DatabaseId and Database; Guid.Empty means no database is
        /// selected.
        /// </summary>
        private Guid _databaseId = Guid.Empty;

        [ConfigurationHelp("Selects site crawling for new documents or local inspection of metadata and embedded objects on loaded documents.")]
        public MetadataInventoryActions InventoryAction { get; set; } = MetadataInventoryActions.SiteCrawler;

        [ConfigurationHelp("Exports the metadata inventory result to the selected relational database.")]
        public bool IsExportToDatabase { get; set; } = false;

        [ConfigurationHelp("Inspects images contained in PDF documents as part of the inventory.")]
        public bool IsCheckPdfImages { get; set; } = false;

        [ConfigurationHelp("Maximum number of inventory operations that may run in parallel.")]
        public int MaxDegreeOfParallelism { get; set; }

        [ConfigurationHelp("Maximum local metadata-reading time per document, in seconds. Validation requires a value greater than zero for MetadataReaderLocal.", Unit = "seconds")]
        public int Timeout { get; set; }

        [ConfigurationHelp("Identifier of the relational database used for inventory export. Required when IsExportToDatabase is enabled.")]
        public Guid DatabaseId
        {
            get
            {
                return _databaseId;
            }
            // Setting Guid.Empty is ignored, so the id already held stays; clearing it takes
            // Database = null.
            set
            {
                if (value != Guid.Empty)
                {
                    _databaseId = value;
                }
            }
        }

        [ConfigurationHelp("Resolved relational database. Set DatabaseId when editing through the CLI.")]
        public RelationalDatabase Database
        {
            // Resolves on every read. Returns null when no id is set, or when the stored item is
            // not a RelationalDatabase.
            get
            {
                if (_databaseId == Guid.Empty)
                {
                    return null;
                }

                return DatabasesCollection.GetItem(_databaseId) as RelationalDatabase;
            }

            // Only the id is kept, not the object passed in.
            set
            {
                if (value == null)
                {
                    _databaseId = Guid.Empty;
                    return;
                }

                _databaseId = value.Id;
            }
        }

        //save settings to xml document
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Named with the full type name, so the XML element carries the settings class's
            // identity.
            XmlElement xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            // add more setting entries
            XmlElement xn;

            xn = xml.CreateElement("InventoryAction");
            // Stored as the enum's integer, so SiteCrawler writes 0 and MetadataReaderLocal writes
            // 3.
            xn.InnerText = ((int)InventoryAction).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("IsExportToDatabase");
            // bool.ToString writes "True" or "False".
            xn.InnerText = IsExportToDatabase.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("IsCheckPdfImages");
            xn.InnerText = IsCheckPdfImages.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("MaxDegreeOfParallelism");
            xn.InnerText = MaxDegreeOfParallelism.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("Timeout");
            xn.InnerText = Timeout.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("DatabaseId");
            xn.InnerText = DatabaseId.ToString();
            xnMain.AppendChild(xn);

            return xnMain;
        }

        //load settings from xml document
        //this method is not static cause we need to use base.LoadBaseToXml() for profile and component data
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional = false)
        {
            // load properties for profile and component
            LoadBaseToXml(xnMain);

            // load additional settings
            InventoryAction = (MetadataInventoryActions)SettingsLoader.LoadInteger(xnMain, "InventoryAction", optional);
            // Reads the same element names that SaveToXml writes, passing optional to
            // SettingsLoader for each one.
            IsExportToDatabase = SettingsLoader.LoadBoolean(xnMain, "IsExportToDatabase", optional);
            IsCheckPdfImages = SettingsLoader.LoadBoolean(xnMain, "IsCheckPdfImages", optional);
            MaxDegreeOfParallelism = SettingsLoader.LoadInteger(xnMain, "MaxDegreeOfParallelism", optional);
            Timeout = SettingsLoader.LoadInteger(xnMain, "Timeout", optional);
            // Goes through the DatabaseId setter, so an empty loaded value does not clear an id
            // already held.
            DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", optional);

            // return fully qualified object
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = base.Validate();
            // Database is resolved here, so export also fails validation when the id does not
            // resolve to a RelationalDatabase.
            if (IsExportToDatabase && Database == null)
            {
                results.Add(new ValidateResult("ExportDatabase not set"));
            }
            // Timeout is checked only for local reading; the crawler action accepts any value.
            if (InventoryAction == MetadataInventoryActions.MetadataReaderLocal && Timeout <= 0)
            {
                results.Add(new ValidateResult("Timeout must be greater than 0 s"));
            }
            return results;
        }

        public override void StoreItems()
        {
            base.StoreItems();

            // The resolved database is added to the stored components; nothing is added when no
            // database resolves.
            if (Database != null)
            {
                StoredComponents.Add(Database);
            }
        }

        public override bool HasComponentId(Guid id)
        {
            // Only the database id counts as a referenced component here.
            return DatabaseId.Equals(id);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Replaced only on an exact match. A newId of Guid.Empty is ignored by the setter, so
            // the old id stays.
            if (DatabaseId.Equals(oldId))
            {
                DatabaseId = newId;
            }
        }
    }

    // supported actions for the MetadataInventory activity
    public enum MetadataInventoryActions
    {
        /// <summary>
        /// SaveToXml writes these numeric values, so they must stay the same for saved settings to
        /// load.
        /// </summary>
        [Description("Check site for new documents")]
        SiteCrawler = 0,
        [Description("Read metadata and objects on loaded documents")]
        MetadataReaderLocal = 3
    }
}
