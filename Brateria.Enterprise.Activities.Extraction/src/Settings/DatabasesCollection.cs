/*
 * Holds every dataset of the loaded configuration in three static lists, one per DatabaseTypes
 * value, and serves lookups by id or name to pattern, locator and OCR settings classes through the
 * static events wired in InitializeEvents. The lists are filled from project XML, where each
 * public static property name is also an element name under "Databases", and are changed at
 * runtime by AddItemGlobal and ReplaceItemGlobal. Those two methods give each item a new Guid and
 * record old-to-new ids in Global.UpdatedStoredIds, so later references to the old id can be
 * remapped. All state is static and shared by every caller.
 */
using System.Collections;
using System.Reflection;
using System.Xml;

using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;
using DatabaseTypes = Brateria.Enterprise.Common.Interfaces.DatabaseTypes;

namespace Brateria.Enterprise.Activities.Extraction.Settings;

/// <summary>
/// Static store; no instance state is used.
/// </summary>
[Serializable]
public class DatabasesCollection
{
    /// <summary>
    /// Taken only by RemoveItem.
    /// </summary>
    private static readonly object _thisLock = new();
    private static readonly List<BaseDataset> _dictionaries = new();
    private static readonly List<BaseDataset> _localDatabases = new();
    private static readonly List<BaseDataset> _relationalDatabases = new();

    private static bool _eventsInitialized;

    public static List<BaseDataset> Dictionaries => _dictionaries;

    public static List<BaseDataset> LocalDatabases => _localDatabases;

    public static List<BaseDataset> RelationalDatabases => _relationalDatabases;

    /// <summary>
    /// Built on each read from non-null entries of the three lists; Union drops items the default
    /// equality comparer treats as equal, and changes to the returned list do not reach the stored
    /// lists.
    /// </summary>
    public static List<BaseDataset> AllItems => Snapshot(_dictionaries).Union(Snapshot(_localDatabases))
        .Union(Snapshot(_relationalDatabases)).ToList();

    private static BaseDataset[] Snapshot(List<BaseDataset>? items)
    {
        return items?.Where(item => item != null).ToArray() ?? [];
    }

    /// <summary>
    /// The flag makes repeat calls do nothing, so handlers are added only once; LoadFromXml calls
    /// this before reading any XML.
    /// </summary>
    public static void InitializeEvents()
    {
        if (_eventsInitialized)
        {
            return;
        }

        _eventsInitialized = true;

        BasePattern.GetDictionarySettings += GetDatabaseSettings;
        DatabaseLocator.GetDatabaseSettings += GetDatabaseSettings;
        DatabaseLocator.GetDatabaseSettingsByName += GetDatabaseSettingsByName;
        InvoiceLocator.GetDatabaseSettings += GetDatabaseSettings;
        Pattern.GetDictionarySettings += GetDatabaseSettings;
        SCProjectCollections.GetDatabaseCollection += SCProjectCollections_GetDatabaseCollection;
        SCProjectCollections.GetDatabaseByNameEvent += SCProjectCollections_GetDatabaseByName;


        OcrEngineAbbyySettings.GetDictionarySettings += GetDatabaseSettings;
        OcrSettings.AddDatabaseGlobal += AddItemGlobal;
        OcrSettings.ReplaceDatabaseGlobal += ReplaceItemGlobal;
        OcrZoneSettings.AddDatabaseGlobal += AddItemGlobal;
        OcrZoneSettings.ReplaceDatabaseGlobal += ReplaceItemGlobal;
        OcrEngineAbbyySettings.GetDictionarySettings += GetDatabaseSettings;
        OcrZoneSettings.GetDictionarySettings += GetDatabaseSettings;
    }

    /// <summary>
    /// Name lookup ignores case and returns the first match in AllItems order: dictionaries, then
    /// local, then relational databases, or null.
    /// </summary>
    private static IDatabase SCProjectCollections_GetDatabaseByName(string name)
    {
        return AllItems.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
    }

    private static BaseDataset GetDatabaseSettingsByName(string dbName)
    {
        return AllItems.FirstOrDefault(p => p.Name.Equals(dbName, StringComparison.InvariantCultureIgnoreCase));
    }

    private static BaseDataset? GetDatabaseSettings(Guid arg)
    {
        return GetItem(arg);
    }

    private static List<IDatabase> SCProjectCollections_GetDatabaseCollection()
    {
        return AllItems.Select(p => (IDatabase)p).ToList();
    }

    public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
    {
        return BaseItemsCollection.LoadSettings(id, items);
    }

    public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, IList itemsList)
    {
        return BaseItemsCollection.SaveSettings<BaseDataset>(item, bSaveAsNew, itemsList);
    }

    /// <summary>
    /// First throws if no item has the id; the caller gets a clone, so edits leave the stored item
    /// untouched.
    /// </summary>
    public static BaseDataset LoadSettingsCopy(Guid id, List<BaseDataset> items)
    {
        return ObjectCopier.Clone(items.First(a => a.Id == id));
    }

    public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
    {
        // Reflection returns all public static properties, AllItems included, and hands them to
        // BaseItemsCollection.SaveToXml.
        PropertyInfo[] pis = typeof(DatabasesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);

        return BaseItemsCollection.SaveToXml(xml, xnNodeItems, pis);
    }

    public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
    {
        PropertyInfo[] pis = typeof(DatabasesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);

        InitializeEvents();

        const string xmlNodeName = "Databases";
        // Property names are the XML element names, so renaming a list property changes the file
        // format; AllItems is skipped because it is derived.
        foreach (PropertyInfo info in pis.Where(p => !p.Name.StartsWith("All")))
        {

            bool found = false;
            var list = (info.GetValue(null, null) as List<BaseDataset>) ?? throw new InvalidOperationException($"Databases collection '{info.Name}' is not a database list.");
            {
                // A main project replaces the lists; an external (linked) project merges into what
                // is already loaded.
                if (isExternalProject == false)
                {
                    list.Clear();
                }


                XmlNode xn = xnMain.SelectSingleNode(xmlNodeName + "/" + info.Name);
                if (xn != null)
                {
                    if (xn.ChildNodes.Count > 0)
                    {
                        XmlNode xnFirstChild = xn.FirstChild;
                        if (xnFirstChild is null)
                        {
                            // This continue, like the one below, moves on to the next property.
                            continue;
                        }

                        // The first child decides the type for the whole list, taken from its
                        // AssemblyQualifiedName attribute or else its element name.
                        string typeName = xnFirstChild.Attributes?["AssemblyQualifiedName"]?.Value
                            ?? xnFirstChild.Name;
                        Type type = Type.GetType(typeName);
                        if (type != null)
                        {
                            found = true;
                            // Only children whose element name equals the type's FullName are
                            // loaded; children of another type in the same list are ignored.
                            XmlNodeList nl = xnMain.SelectNodes($"{xmlNodeName}/{info.Name}/{type.FullName}");
                            if (nl is null)
                            {
                                continue;
                            }

                            foreach (XmlNode x in nl)
                            {
                                var db = (Activator.CreateInstance(type) as BaseDataset) ?? throw new InvalidOperationException($"Database type '{type.FullName}' could not be created.");
                                // ProjectId is set before loading so the removal below can match
                                // entries from the same project.
                                db.ProjectId = projectId;
                                var item = ((object)db.LoadFromXml(x, optional) as BaseDataset) ?? throw new InvalidOperationException($"Database type '{type.FullName}' did not load as a database.");
                                // Reloading the same project replaces its earlier copy of the
                                // item; after this, a match on Id alone means another project
                                // already uses that id. Example: project A holds id X, linked
                                // project B also has X, so this throws.
                                list.RemoveAll(p => p.Id == item.Id && p.ProjectId == item.ProjectId);
                                var dbs = list.ToArray();
                                if (dbs.Any(p => p.Id.Equals(item.Id)))
                                {
                                    throw new Exception("Conflicting database ids between projects " + db.Name +
                                                        ". Please make sure each linked project has unique ids for all their components");
                                }

                                list.Add(item);
                            }
                        }
                    }

                    // A resolved type that still produced no items is treated as a failed load.
                    if (list.Count == 0 && found)
                    {
                        throw new Exception(xmlNodeName + " list was not filled correctly");
                    }
                }
            }

        }
    }

    public static void RemoveItem(Guid id)
    {
        lock (_thisLock)
        {
            PropertyInfo[] pis = typeof(DatabasesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);
            // Clears matching ids from the three lists; AllItems is skipped since it is rebuilt on
            // each read.
            foreach (PropertyInfo info in pis.Where(p => p.Name.Equals("AllItems") == false))
            {
                var list = info.GetValue(null, null) as List<BaseDataset>;
                list?.RemoveAll(a => a.Id == id);
            }
        }
    }

    /// <summary>
    /// Lists are searched in a fixed order and the first match wins; returns null when no list
    /// holds the id.
    /// </summary>
    public static BaseDataset? GetItem(Guid locId)
    {
        BaseDataset? ret = Dictionaries.FirstOrDefault(p => p.Id.Equals(locId));
        ret ??= LocalDatabases.FirstOrDefault(p => p.Id.Equals(locId));
        ret ??= RelationalDatabases.FirstOrDefault(p => p.Id.Equals(locId));

        return ret;
    }

    public static void AddItemGlobal(BaseDataset item, bool duplicateIfExists)
    {
        if (item == null)
        {
            return;
        }

        // Items added at runtime belong to the currently loaded configuration.
        item.ProjectId = Global.LoadedConfigId;


        // An id already seen, as an old or new id, only takes its mapped new id and is not added
        // again, so repeated adds of one item store it once.
        if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
        {
            item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
            return;
        }

        List<BaseDataset> list;
        switch (item.DatabaseType)
        {
            case DatabaseTypes.Dictionary:
                list = Dictionaries;
                break;
            case DatabaseTypes.LocalDatabase:
                list = LocalDatabases;
                break;
            case DatabaseTypes.RelationalDatabase:
                list = RelationalDatabases;
                break;
            default:
                throw new Exception($"Unhandled database type: {item.DatabaseType.ToString()}");
        }

        // The original id is kept so references to it can be remapped through UpdatedStoredIds.
        var originalId = item.Id;
        item.Id = Guid.NewGuid();


        // Name clashes are checked within the item's own list only, ignoring case.
        if (list.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
        {
            if (duplicateIfExists)
            {
                // Suffixes count up from 1 on the original name: with "Cities" and "Cities1"
                // present, a new "Cities" becomes "Cities2".
                var i = 1;
                var name = item.Name;
                while (list.Any(p => p.Name.ToLower().Equals(name.ToLower())))
                {
                    name = item.Name + i++;
                }

                item.Name = name;
                list.Add(item);
                Global.UpdatedStoredIds.Add(originalId, item.Id);
                return;
            }


            // Without duplication the item is not stored; it takes the id of the existing
            // same-name item, and its old id maps to that.
            item.Id = list.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
            Global.UpdatedStoredIds.Add(originalId, item.Id);
            return;
        }

        list.Add(item);
        Global.UpdatedStoredIds.Add(originalId, item.Id);
    }

    /// <summary>
    /// Like AddItemGlobal, but a same-name item in the target list is removed and this item takes
    /// its place.
    /// </summary>
    public static void ReplaceItemGlobal(BaseDataset item)
    {
        if (item == null)
        {
            return;
        }

        item.ProjectId = Global.LoadedConfigId;

        // Ids already remapped only take their new id and return, as in AddItemGlobal.
        if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
        {
            item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
            return;
        }

        List<BaseDataset> list;

        switch (item.DatabaseType)
        {
            case DatabaseTypes.Dictionary:
                list = Dictionaries;
                break;
            case DatabaseTypes.LocalDatabase:
                list = LocalDatabases;
                break;
            case DatabaseTypes.RelationalDatabase:
                list = RelationalDatabases;
                break;
            default:
                throw new Exception($"Unhandled database type: {item.DatabaseType.ToString()}");
        }

        var originalId = item.Id;
        item.Id = Guid.NewGuid();

        BaseDataset? n = list.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
        if (n is not null)
        {
            // The replaced item's id is mapped to the new id, so references to it resolve to the
            // replacement.
            Global.UpdatedStoredIds.Add(n.Id, item.Id);
            list.Remove(n);
        }

        list.Add(item);
        // If the original id equals the replaced item's id, it was added as a key just above, and
        // this check avoids adding it twice.
        if (!Global.UpdatedStoredIds.ContainsKey(originalId))
        {
            Global.UpdatedStoredIds.Add(originalId, item.Id);
        }
    }

    /// <summary>
    /// Every result is stamped with the item's id, type name and name so callers can tell which
    /// database it came from.
    /// </summary>
    public static IEnumerable<ValidateResult> ValidateAllItems(CancellationToken ct)
    {
        var errors = new List<ValidateResult>();
        foreach (BaseDataset item in AllItems)
        {
            // Cancellation is checked only between items; results gathered so far are still
            // returned.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            var validateResults = item.Validate(ct);
            foreach (ValidateResult result in validateResults)
            {
                result.ObjectId = item.Id;
                result.ObjectTypeString = item.GetType().Name;
                result.ObjectName = item.Name;
                result.ObjectType = ValidateResult.ObjectTypes.Database;
                errors.Add(result);
            }
        }

        return errors;
    }

    /// <summary>
    /// Empties the three stored lists; AllItems is skipped because it is derived from them.
    /// </summary>
    public static void ClearCollections()
    {
        PropertyInfo[] pis = typeof(DatabasesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);
        foreach (PropertyInfo info in pis.Where(p => p.Name.StartsWith("All") == false))
        {
            var list = info.GetValue(null, null) as List<BaseDataset>;
            list?.Clear();
        }
    }

}
