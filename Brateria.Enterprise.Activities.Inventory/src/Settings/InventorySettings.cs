/*
 * Settings profile for the inventory activity, holding shared options, a database chosen by id and
 * an action-specific settings object. The InventoryAction setter keeps InventoryActionObject as
 * the subclass that matches the action and creates a default one when the type differs. Saving
 * writes the shared fields and then the action object's own element. Loading sets InventoryAction
 * first, so the matching subclass exists and its element, found by type name, can be read into it.
 * Validation and the copy-paste hooks run the base profile's logic and then delegate to the action
 * object.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Activities.Inventory.Settings
{
    [Serializable]
    public class InventorySettings : SettingsProfile
    {
        private InventoryActions _inventoryAction;
        /// <summary>
        /// Cleared only through the Database setter; the DatabaseId setter ignores Guid.Empty.
        /// </summary>
        private Guid _databaseId;

        public InventorySettings()
        {
            // Going through the setter ensures InventoryActionObject is not null after
            // construction.
            InventoryAction = InventoryActions.InventoryFast;
        }

        [ConfigurationHelp("Maximum number of inventory operations that may run in parallel.")]
        public int MaxDegreeOfParallelism { get; set; }
        [ConfigurationHelp("Database-command timeout used by inventory operations.", Unit = "seconds")]
        public int Timeout { get; set; }
        [ConfigurationHelp("Directory that identifies the inventory source in the repository.")]
        public string InventoryDirectory { get; set; }

        public string InventoryActionString
        {
            get => InventoryAction.ToString();
            // Enum.Parse throws on a name that matches no InventoryActions member.
            set => InventoryAction = (InventoryActions)Enum.Parse(typeof(InventoryActions), value);
        }

        [ConfigurationHelp("Selects a fast inventory scan or an update of an existing inventory.")]
        public InventoryActions InventoryAction
        {
            get => _inventoryAction;
            set
            {
                _inventoryAction = value;
                // An object already of the right subclass is kept, so assigning the same action
                // again preserves its values. Switching from InventoryFast to InventoryUpdate, for
                // example, replaces the InventoryFastSettings with a new default
                // InventoryUpdateSettings, and the fast-scan values are dropped.
                switch (_inventoryAction)
                {
                    case InventoryActions.InventoryFast:
                        InventoryActionObject = InventoryActionObject as InventoryFastSettings ?? new InventoryFastSettings();
                        break;
                    case InventoryActions.InventoryUpdate:
                        InventoryActionObject = InventoryActionObject as InventoryUpdateSettings ?? new InventoryUpdateSettings();
                        break;
                    case InventoryActions.SelectionListValidationPrepare:
                        InventoryActionObject = InventoryActionObject as SelectionListPreparationSettings ?? new SelectionListPreparationSettings();
                        break;
                    case InventoryActions.SelectionListValidationApplyResult:
                        InventoryActionObject = InventoryActionObject as SelectionListResultSettings ?? new SelectionListResultSettings();
                        break;
                    case InventoryActions.FolderContentHashes:
                        InventoryActionObject = InventoryActionObject as FolderContentHashSettings ?? new FolderContentHashSettings();
                        break;
                    default:
                        // Reached by undefined integers, such as those cast from XML; the field
                        // already holds the bad value when this throws.
                        throw new Exception("Unknown inventory action: " + _inventoryAction.ToString());
                }
            }
        }

        public InventoryActionSettings InventoryActionObject { get; set; }

        [ConfigurationHelp("Identifier of the relational database that receives inventory data. Validation requires a resolvable database profile.")]
        public Guid DatabaseId
        {
            get => _databaseId;
            set
            {
                // Guid.Empty is ignored, so assigning it, directly or through a load that finds no
                // id, leaves the previous id in place.
                if (value != Guid.Empty)
                {
                    _databaseId = value;
                }
            }
        }

        public RelationalDatabase? Database
        {
            get
            {
                if (_databaseId == Guid.Empty)
                {
                    return null;
                }

                // The global collection is tried first. The copy that StoreItems adds to
                // StoredComponents is the fallback, for instance after a paste where the database
                // is not registered. The result is null when neither holds a RelationalDatabase
                // with this id.
                return DatabasesCollection.GetItem(_databaseId) as RelationalDatabase
                    ?? StoredComponents.OfType<RelationalDatabase>().FirstOrDefault(database => database.Id == _databaseId);
            }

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

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Unlike the action element, the profile element uses the full type name when one
            // exists.
            XmlElement xnMain = xml.CreateElement(GetType().FullName ?? GetType().Name);
            xnMain = SaveBaseToXml(xml, xnMain);

            XmlElement xn = xml.CreateElement(nameof(InventoryAction));
            // Stored as the integer value, so saved profiles depend on the enum's numeric values
            // rather than on its member names.
            xn.InnerText = ((int)InventoryAction).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(MaxDegreeOfParallelism));
            xn.InnerText = MaxDegreeOfParallelism.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(Timeout));
            xn.InnerText = Timeout.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(DatabaseId));
            xn.InnerText = DatabaseId.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(InventoryDirectory));
            xn.InnerText = InventoryDirectory ?? string.Empty;
            xnMain.AppendChild(xn);

            xnMain.AppendChild(InventoryActionObject.SaveToXml(xml));
            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            // Must run before the action element is read below, because this setter decides which
            // subclass InventoryActionObject is and therefore which element name is looked up.
            InventoryAction = (InventoryActions)SettingsLoader.LoadInteger(xnMain, nameof(InventoryAction), optional);
            MaxDegreeOfParallelism = SettingsLoader.LoadInteger(xnMain, nameof(MaxDegreeOfParallelism), optional);
            Timeout = SettingsLoader.LoadInteger(xnMain, nameof(Timeout), optional);
            DatabaseId = SettingsLoader.LoadGuid(xnMain, nameof(DatabaseId), optional);
            InventoryDirectory = SettingsLoader.LoadString(xnMain, nameof(InventoryDirectory), true);

            var xnInventoryActionObject = xnMain.SelectSingleNode(InventoryActionObject.GetType().Name);
            // Without a matching element the action object keeps its current values.
            if (xnInventoryActionObject != null)
            {
                InventoryActionObject.LoadFromXml(xnInventoryActionObject, optional);
            }

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var ret = base.Validate();

            if (Database == null)
            {
                ret.Add(new ValidateResult("Inventory database not set"));
            }
            // Database is resolved again on each access, and only PostgreSQL databases pass this
            // check.
            if (Database != null && Database.DbType!=RelationalDbTypes.PostgreSql)
            {
                ret.Add(new ValidateResult("Inventory requires PostgreSQL."));
            }
            // Action-specific messages follow the profile's own messages in the list.
            ret.AddRange(InventoryActionObject.Validate());
            return ret;
        }

        public override void StoreItems()
        {
            base.StoreItems();
            if (Database != null)
            {
                // Adds the resolved database so the Database getter can fall back to it when
                // DatabasesCollection does not know the id.
                StoredComponents.Add(Database);
            }

            InventoryActionObject.StoreItems();
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            InventoryActionObject.UnStoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            InventoryActionObject.UpdateFromStored(logic);
        }

        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var child in base.GetChildComponents())
            {
                yield return child;
            }

            foreach (var child in InventoryActionObject.GetChildComponents())
            {
                yield return child;
            }
        }

        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id))
            {
                return true;
            }

            return DatabaseId.Equals(id) || InventoryActionObject.HasComponentId(id);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);

            if (DatabaseId.Equals(oldId))
            {
                // Because the setter ignores Guid.Empty, replacing with an empty id leaves the old
                // id in place.
                DatabaseId = newId;
            }

            InventoryActionObject.ReplaceComponentId(oldId, newId);
        }
    }
}
