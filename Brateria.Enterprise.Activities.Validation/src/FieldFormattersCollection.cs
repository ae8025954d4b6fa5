/*
 * Holds field formatters in four static lists, one per formatter kind, and exposes them through
 * static properties whose names are also the XML element names read under a FieldFormatters node.
 * LoadFromXml first hooks static events on pattern, locator and project-collection types, so those
 * types can look up, add or replace formatters here. It then reads each list's nodes back,
 * emptying the list first unless an external project is being merged in. AddItemGlobal and
 * ReplaceItemGlobal give incoming formatters fresh ids and record old-to-new ids in
 * Global.UpdatedStoredIds, which later imports of the same id reuse. AllItems returns a merged,
 * null-free copy that the lookups and validation read.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting.Objects;
using System.Reflection;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings;

[Serializable()]
public class FieldFormattersCollection
{
    /// <summary>
    /// LoadFromXml, RemoveItem and ClearCollections find these four lists by reflection, and
    /// LoadFromXml uses each property name as an XML element name, so renaming one changes which
    /// nodes are read.
    /// </summary>
    public static List<FieldFormatters.FieldFormatterBase> SimpleFieldFormatters => _simpleFieldFormatters;
    public static List<FieldFormatters.FieldFormatterBase> DateFieldFormatters => _dateFieldFormatters;
    public static List<FieldFormatters.FieldFormatterBase> ScriptFieldFormatters => _scriptFieldFormatters;
    public static List<FieldFormatters.FieldFormatterBase> AmountFieldFormatters => _amountFieldFormatters;
    /// <summary>
    /// Builds a new list on each read. Each source list is copied without nulls, then Union drops
    /// repeats by the formatters' equality, so adding to or removing from the result leaves the
    /// stored lists unchanged.
    /// </summary>
    public static List<FieldFormatters.FieldFormatterBase> AllItems => Snapshot(_simpleFieldFormatters)
        .Union(Snapshot(_dateFieldFormatters))
        .Union(Snapshot(_scriptFieldFormatters))
        .Union(Snapshot(_amountFieldFormatters))
        .ToList();

    private static readonly object _thisLock = new object();
    /// <summary>
    /// InitializeEvents sets this once, so the handlers below are subscribed at most once while the
    /// static state lives.
    /// </summary>
    private static bool _eventsInitialized = false;

    private static readonly List<FieldFormatters.FieldFormatterBase>
        _simpleFieldFormatters = new List<FieldFormatters.FieldFormatterBase>();
    private static readonly List<FieldFormatters.FieldFormatterBase>
        _dateFieldFormatters = new List<FieldFormatters.FieldFormatterBase>();
    private static readonly List<FieldFormatters.FieldFormatterBase>
        _scriptFieldFormatters = new List<FieldFormatters.FieldFormatterBase>();
    private static readonly List<FieldFormatters.FieldFormatterBase>
        _amountFieldFormatters = new List<FieldFormatters.FieldFormatterBase>();

    private static FieldFormatters.FieldFormatterBase[] Snapshot(List<FieldFormatters.FieldFormatterBase> items) =>
        items.Where(item => item != null).ToArray();

    public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
    {
        return BaseItemsCollection.LoadSettings(id, items);
    }

    public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, System.Collections.IList itemsList)
    {
        return BaseItemsCollection.SaveSettings<FieldFormatters.FieldFormatterBase>(item, bSaveAsNew, itemsList);
    }

    public static FieldFormatters.FieldFormatterBase LoadSettingsCopy(Guid id, List<FieldFormatters.FieldFormatterBase> items)
    {
        // Passes the first item with a matching Id to ObjectCopier.Clone and returns its result.
        // First throws InvalidOperationException when no item matches.
        return ObjectCopier.Clone(items.First(a => a.Id == id));
    }

    public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
    {
        // Every public static property is passed, AllItems included, and
        // BaseItemsCollection.SaveToXml decides what to write from them.
        PropertyInfo[] pis = typeof(FieldFormattersCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
        return BaseItemsCollection.SaveToXml(xml, xnNodeItems, pis);
    }

    public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
    {
        // Events are hooked before any formatter loads, so objects loaded afterwards can reach
        // this collection through them.
        InitializeEvents();
        PropertyInfo[] pis = typeof(FieldFormattersCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
        const string prefix = "FieldFormatters";

        // Skips AllItems, whose value is a computed copy, so loading into it would store nothing.
        foreach (var pi in pis.Where(p => !p.Name.StartsWith("All")))
        {
            var hasFormatters = false;
            var formatters = pi.GetValue(null) as List<FieldFormatters.FieldFormatterBase>
                             ?? throw new InvalidOperationException($"Field formatter collection '{pi.Name}' is not a formatter list.");
            // For an external project the existing formatters are kept and the loaded ones are
            // merged in; otherwise the list starts empty.
            if (!isExternalProject)
            {
                formatters.Clear();
            }
            var xnItem = xnMain.SelectSingleNode($"{prefix}/{pi.Name}");
            if (xnItem != null && xnItem.ChildNodes.Count > 0)
            {
                var xnSample = xnItem.FirstChild;
                if (xnSample == null)
                {
                    continue;
                }

                // Only the first child decides the type. Its AssemblyQualifiedName attribute, or
                // else its element name, goes to Type.GetType, and when that gives null the list
                // is left as it is with no error.
                var typeName = xnSample.Attributes?["AssemblyQualifiedName"]?.Value ?? xnSample.Name;
                var type = Type.GetType(typeName);
                if (type != null)
                {
                    hasFormatters = true;

                    // Only children whose element name equals the resolved type's FullName are
                    // selected, so siblings named differently are not loaded into this list.
                    var xnNodes = xnMain.SelectNodes($"{prefix}/{pi.Name}/{type.FullName}");
                    if (xnNodes == null)
                    {
                        continue;
                    }
                    foreach (XmlNode xnSub in xnNodes)
                    {
                        var instance = Activator.CreateInstance(type) as FieldFormatters.FieldFormatterBase
                                         ?? throw new InvalidOperationException($"Field formatter type '{type.FullName}' could not be created.");
                        // ProjectId is set before LoadFromXml so the loaded item carries its
                        // project, which the duplicate check below compares.
                        instance.ProjectId = projectId;
                        var item = instance.LoadFromXml(xnSub, optional) as FieldFormatters.FieldFormatterBase
                                   ?? throw new InvalidOperationException($"Field formatter type '{type.FullName}' did not load as a formatter.");
                        // Example: Id A from project P1 is already listed. Reloading A from P1
                        // removes the old copy and adds the new one. Loading A from P2 leaves the
                        // P1 copy in place, so the Any check finds it and throws.
                        formatters.RemoveAll(p => p.Id == item.Id && p.ProjectId == item.ProjectId);
                        var allFormatters = formatters.ToArray();
                        if (allFormatters.Any(p => p.Id.Equals(item.Id)))
                        {
                            throw new Exception($@"Conflicting field formatter ids between projects {instance.Name}. Please make sure each linked project has unique ids for all their components");
                        }
                        formatters.Add(item);
                    }
                }

                // Throws when a type resolved but the list still ended empty. For an external
                // project the kept items make Count nonzero, so this fires only when the list
                // holds nothing at all.
                if (formatters.Count == 0 & hasFormatters)
                {
                    throw new Exception($"{prefix} list was not filled correctly");
                }
            }
        }
    }

    public static List<ValidateResult> Validate(List<Guid> parentIds)
    {
        var results = new List<ValidateResult>();

        return results;
    }

    public static FieldFormatters.FieldFormatterBase GetItem(Guid id)
    {
        // Searches Simple, Date, Script, then Amount, and returns the first match, or null when no
        // list holds the id.
        var result = SimpleFieldFormatters.FirstOrDefault(p => p.Id.Equals(id));
        if (result == null) result = DateFieldFormatters.FirstOrDefault(p => p.Id.Equals(id));
        if (result == null) result = ScriptFieldFormatters.FirstOrDefault(p => p.Id.Equals(id));
        if (result == null) result = AmountFieldFormatters.FirstOrDefault(p => p.Id.Equals(id));
        return result;
    }

    public static void RemoveItem(Guid id)
    {
        // Removes the id from each of the four lists, so an id stored in more than one list is
        // removed everywhere.
        lock (_thisLock)
        {
            PropertyInfo[] pis = typeof(FieldFormattersCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            foreach (var pi in pis.Where(p => !p.Name.Equals("AllItems")))
            {
                var lst = pi.GetValue(null) as List<FieldFormatters.FieldFormatterBase>;
                lst?.RemoveAll(a => a.Id == id);
            }
        }
    }

    public static void AddItemGlobal(FieldFormatters.FieldFormatterBase item, bool duplicateIfExists)
    {
        if (item == null) return;

        // UpdatedStoredIds maps incoming ids to the ids they were given. An item whose id already
        // appears as a key or a value was handled before, so it takes the mapped id and is not
        // added again.
        if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
        {
            item.Id =
                Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
        }
        else
        {
            List<FieldFormatters.FieldFormatterBase> lst;

            // The formatter kind picks the target list. Any other kind throws before the item's id
            // is changed.
            switch (item.FieldFormatterType)
            {
                case FieldFormatterTypes.Simple:
                    lst = _simpleFieldFormatters;
                    break;
                case FieldFormatterTypes.Date:
                    lst = _dateFieldFormatters;
                    break;
                case FieldFormatterTypes.Script:
                    lst = _scriptFieldFormatters;
                    break;
                case FieldFormatterTypes.Amount:
                    lst = _amountFieldFormatters;
                    break;
                default:
                    throw new Exception("Unhandled field formatter type: " + item.FieldFormatterType.ToString());
            }

            var oldId = item.Id;
            // The incoming item always gets a fresh Guid, and oldId is kept so the mapping can
            // redirect references to it.
            item.Id = Guid.NewGuid();
            if (lst.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
            {
                if (duplicateIfExists)
                {
                    // Example: with "Total" and "total1" listed, an incoming "Total" tries
                    // "Total1", finds it taken ignoring case, and settles on "Total2".
                    var i = 1;
                    var name = item.Name;
                    while (lst.Any(p => p.Name.ToLower().Equals(name.ToLower())))
                    {
                        name = item.Name + i++;
                    }
                    item.Name = name;
                    lst.Add(item);
                    // Adding oldId cannot hit an existing key, because any id already in the
                    // mapping took the first branch above.
                    Global.UpdatedStoredIds.Add(oldId, item.Id);
                }
                else
                {
                    // Without duplication the incoming item is not stored. It takes the id of the
                    // same-named existing formatter, and oldId is mapped to that id.
                    item.Id = lst.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
                    Global.UpdatedStoredIds.Add(oldId, item.Id);
                }
            }
            else
            {
                lst.Add(item);
                Global.UpdatedStoredIds.Add(oldId, item.Id);
            }
        }
    }

    public static void ReplaceItemGlobal(FieldFormatters.FieldFormatterBase item)
    {
        if (item == null) return;

        // Same reuse rule as AddItemGlobal: an id already in the mapping only takes the mapped
        // value, and no list changes.
        if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
        {
            item.Id =
                Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
        }
        else
        {
            List<FieldFormatters.FieldFormatterBase> lst;

            switch (item.FieldFormatterType)
            {
                case FieldFormatterTypes.Simple:
                    lst = _simpleFieldFormatters;
                    break;
                case FieldFormatterTypes.Date:
                    lst = _dateFieldFormatters;
                    break;
                case FieldFormatterTypes.Script:
                    lst = _scriptFieldFormatters;
                    break;
                case FieldFormatterTypes.Amount:
                    lst = _amountFieldFormatters;
                    break;
                default:
                    throw new Exception("Unhandled field formatter type: " + item.FieldFormatterType.ToString());
            }

            var oldId = item.Id;
            item.Id = Guid.NewGuid();

            // A same-named formatter is replaced. Its id is mapped to the new one so references to
            // it follow, and it is removed before the new item is added.
            var previousItem = lst.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
            if (previousItem != null)
            {
                Global.UpdatedStoredIds.Add(previousItem.Id, item.Id);
                lst.Remove(previousItem);
            }
            lst.Add(item);
            // Needed when oldId equals the replaced item's id: the mapping step above has then
            // added that key already, and a second Add would throw.
            if (!Global.UpdatedStoredIds.ContainsKey(oldId))
                Global.UpdatedStoredIds.Add(oldId, item.Id);
        }
    }

    public static void InitializeEvents()
    {
        // Without this flag each LoadFromXml call would subscribe again, and every add or replace
        // request from these types would then run once per subscription.
        if (_eventsInitialized) return;
        _eventsInitialized = true;

        PatternTypeField.GetFieldFormatter += GetFieldFormatter;
        PatternTypeField.FormatterAddItemGlobal += FormatterAddItemGlobal;
        PatternTypeField.FormatterReplaceItemGlobal += FormatterReplaceItemGlobal;

        BaseLocator.GetFieldFormatter += GetFieldFormatter;
        BaseLocator.FormatterAddItemGlobal += FormatterAddItemGlobal;
        BaseLocator.FormatterReplaceItemGlobal += FormatterReplaceItemGlobal;

        DatabaseLocatorField.GetFieldFormatter += GetFieldFormatter;
        DatabaseLocatorField.FormatterAddItemGlobal += FormatterAddItemGlobal;
        DatabaseLocatorField.FormatterReplaceItemGlobal += FormatterReplaceItemGlobal;

        SCProjectCollections.GetFormatterCollection += SCProjectCollections_GetFieldFormatterCollection;
        SCProjectCollections.GetFormatterByNameEvent += SCProjectCollections_GetFormatterByName;
    }

    private static IFieldFormatter SCProjectCollections_GetFormatterByName(string name)
    {
        // Compares names ignoring case under invariant culture rules and returns the first match
        // in AllItems order, or null.
        return AllItems.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
    }

    private static List<IFieldFormatter> SCProjectCollections_GetFieldFormatterCollection()
        => AllItems.Select(p => (IFieldFormatter)p).ToList();

    private static void FormatterReplaceItemGlobal(IFieldFormatter obj)
        => FieldFormattersCollection.ReplaceItemGlobal(obj as FieldFormatters.FieldFormatterBase);

    private static void FormatterAddItemGlobal(IFieldFormatter formatter, bool duplicateIfExists)
        => FieldFormattersCollection.AddItemGlobal(formatter as FieldFormatters.FieldFormatterBase, duplicateIfExists);

    private static IFieldFormatter GetFieldFormatter(Guid id)
        => AllItems.FirstOrDefault(p => p.Id.Equals(id));

    public static void ReplaceIdGlobal(Guid oldId, Guid newId)
    {
        var items = AllItems;
        foreach (var item in items)
        {
        }
    }

    public static IEnumerable<ValidateResult> ValidateAllItems()
    {
        var result = new List<ValidateResult>();

        var allItems = AllItems;
        foreach (var item in allItems)
        {
            // Each result from an item's own Validate is stamped with that item's id, class name,
            // name and the FieldFormatter object type, then all results are gathered into one list
            // in AllItems order.
            var results = item.Validate();
            foreach (var v in results)
            {
                v.ObjectId = item.Id;
                v.ObjectTypeString = item.GetType().Name;
                v.ObjectName = item.Name;
                v.ObjectType = ValidateResult.ObjectTypes.FieldFormatter;

                result.Add(v);
            }

        }

        return result;
    }

    public static void ClearCollections()
    {
        // Only the four lists are emptied. Global.UpdatedStoredIds and the subscription flag stay
        // as they are, so later imports still reuse the recorded ids and events are not hooked
        // again.
        PropertyInfo[] pis = typeof(FieldFormattersCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
        foreach (var pi in pis.Where(p => !p.Name.StartsWith("All")))
        {
            (pi.GetValue(null) as List<FieldFormatters.FieldFormatterBase>)?.Clear();
        }
    }
}
