/*
 * Holds the duplicate-removal settings: the selected mode, a typed mode object for mode-specific
 * options, and the Inventory database chosen by id or by profile name. Every way of setting the
 * mode (directly, by name or from XML) goes through UpdateDupRemovalType, which keeps the mode and
 * its object in step. ResolveDatabase tries the id first and then the name, searching stored
 * components before project-wide definitions. In Inventory mode, StoreItems pins the id and copies
 * the database into the stored components.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting.Objects;
using System.Xml;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings
{
    [Serializable]
    public class DupRemovalSettings : SettingsProfile
    {
        private string _inventoryDatabaseProfile = "Inventory";
        /// <summary>
        /// Starts at -1, and the constructor replaces it at once with local exact matching.
        /// </summary>
        private DupRemovalTypes _dupRemovalType = (DupRemovalTypes)(-1);

        public DupRemovalSettings() : base()
        {
            UpdateDupRemovalType(DupRemovalTypes.ExactMatchLocal);
        }

        /// <summary>
        /// The getter returns the resolved database's name when one is found. Setting a name clears
        /// InventoryDatabaseId, so the next resolution goes by name.
        /// </summary>
        [ConfigurationHelp("PostgreSQL Inventory database profile. Inventory rebuild only updates duplicate fields.")]
        public string InventoryDatabaseProfile { get => ResolveDatabase()?.Name ?? _inventoryDatabaseProfile; set { _inventoryDatabaseProfile = value; InventoryDatabaseId = Guid.Empty; } }
        public Guid InventoryDatabaseId { get; set; }

        /// <summary>
        /// Returns null when neither an id nor a name is set. A set id wins over the name, and
        /// names match case-insensitively. Stored components are searched first, then the
        /// project-wide definitions.
        /// </summary>
        public IDatabase? ResolveDatabase()
        {
            if (InventoryDatabaseId == Guid.Empty && string.IsNullOrWhiteSpace(_inventoryDatabaseProfile))
            {
                return null;
            }
            return StoredComponents.OfType<IDatabase>().FirstOrDefault(db => InventoryDatabaseId != Guid.Empty
                ? db.Id == InventoryDatabaseId
                : string.Equals(db.Name, _inventoryDatabaseProfile, StringComparison.OrdinalIgnoreCase))
                ?? SCProjectCollections.ResolveDatabaseDefinition(InventoryDatabaseId, _inventoryDatabaseProfile);
        }
            
            
        [ConfigurationHelp("Selects exact duplicate removal or Inventory-only duplicate marking.")]
        public DupRemovalTypes DupRemovalType
        {
            get { return _dupRemovalType; }
            set
            {

                UpdateDupRemovalType(value);

                
            }
        }

        public void UpdateDupRemovalType(DupRemovalTypes type)
        {
            // Returns early for the same mode once an object exists, so an object that has already
            // loaded options is kept rather than replaced.
            if (type == _dupRemovalType && DupRemovalTypeObject != null)
            {
                return;
            }

            _dupRemovalType = type;

            // Any value without a case, such as an unknown integer read from XML, maps to the
            // unavailable placeholder that Execute rejects.
            DupRemovalTypeObject = type switch
            {
                DupRemovalTypes.ExactMatchLocal => new DupRemovalTypeExactMatch(),
                DupRemovalTypes.ExactMatchGroup => new DupRemovalTypeExactMatchGroup(),
                DupRemovalTypes.ExactMatchTextGroup => new DupRemovalTypeExactMatchTextGroup(),
                DupRemovalTypes.ExactMatchOcr => new DupRemovalTypeExactMatchOcr(),
                DupRemovalTypes.ExactMatchInventory => new DupRemovalTypeInventoryExactMatch(),
                _ => new DupRemovalTypeUnavailable(),
            
            };

           
        }

        public DupRemovalTypeBase? DupRemovalTypeObject { get; set; }

        public string DupRemovalTypeString
        {
            get
            {
                return DupRemovalType.ToString();
            }
            set
            {
                // Enum.Parse throws on a name that is not a member and also accepts a numeric
                // string.
                DupRemovalType = (DupRemovalTypes)Enum.Parse(typeof(DupRemovalTypes), value);
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {

            var xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            // DupRemovalType
            var element = xml.CreateElement("DupRemovalType");
            // Saved as the integer value, which matches the LoadInteger read in LoadFromXml.
            element.InnerText = ((int)DupRemovalType).ToString();
            xnMain.AppendChild(element);

            element = xml.CreateElement("InventoryDatabaseProfile");
            element.InnerText = InventoryDatabaseProfile;
            xnMain.AppendChild(element);

            element = xml.CreateElement("InventoryDatabaseId");
            element.InnerText = InventoryDatabaseId.ToString();
            xnMain.AppendChild(element);

            if (DupRemovalTypeObject != null)
            {
                xnMain.AppendChild(DupRemovalTypeObject.SaveToXml(xml));
            }

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);

            // The mode is restored first so that the matching type object exists before its
            // ActivityProcessType node is loaded below.
            UpdateDupRemovalType((DupRemovalTypes)SettingsLoader.LoadInteger(xnMain, "DupRemovalType", optional));

            // The name must be set before the id because the name setter clears the id. A missing
            // element falls back to Inventory.
            InventoryDatabaseProfile = xnMain["InventoryDatabaseProfile"]?.InnerText ?? "Inventory";
            InventoryDatabaseId = SettingsLoader.LoadGuid(xnMain, "InventoryDatabaseId", true);

            DupRemovalTypeObject?.LoadFromXml(xnMain.SelectSingleNode("ActivityProcessType"), optional);

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var result = new List<ValidateResult>();
            if (DupRemovalTypeObject != null)
            {
                result.AddRange(DupRemovalTypeObject.Validate());
                foreach (var item in result)
                {
                    item.ErrString = "Duplicate removal: " + item.ErrString;
                }
            }
            // Inventory mode also needs the resolved database to be a PostgreSQL relational
            // profile, the same check Execute makes at run time.
            if (DupRemovalType == DupRemovalTypes.ExactMatchInventory && ResolveDatabase() is not IRelationalDataBaseSettings { DbType: RelationalDbTypes.PostgreSql })
            {
                result.Add(new("Duplicate removal: select an existing PostgreSQL Inventory database profile."));
            }
            return result;
        }

        public override void StoreItems()
        {
            base.StoreItems();
            // Pins the resolved database by id and adds it to StoredComponents once, so
            // ResolveDatabase can later find it there by id.
            if (DupRemovalType == DupRemovalTypes.ExactMatchInventory && ResolveDatabase() is IDatabase database && database is IItemsCopyPaste copy)
            {
                InventoryDatabaseId = database.Id;
                if (!StoredComponents.Contains(copy))
                {
                    StoredComponents.Add(copy);
                }
            }
            DupRemovalTypeObject?.StoreItems();
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            DupRemovalTypeObject?.UnStoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            DupRemovalTypeObject?.UpdateFromStored(logic);
        }

        /// <summary>
        /// Lets component id remapping update the Inventory database id as well as the base's
        /// components.
        /// </summary>
        public override bool HasComponentId(Guid id) => base.HasComponentId(id) || InventoryDatabaseId == id;
        public override void ReplaceComponentId(Guid oldId, Guid newId) { base.ReplaceComponentId(oldId, newId); if (InventoryDatabaseId == oldId) InventoryDatabaseId = newId; }

    }
}
