/*
 * Rebuilds the public static locator lists of LocatorsCollection from an XML settings node,
 * finding those lists by reflection; LoadFromXml works on them, not on the instance properties
 * declared here. For each list, the element Locators/<property name> is looked up and the locator
 * type is resolved from its first child. Each child element named with that type's full name is
 * then created, asked to load itself, and added unless its Id is already in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;

namespace Brateria.Enterprise.Activities.Extraction.Settings;

public class LocatorsCollectionTemp
{
    public List<BaseLocator> FormatLocators { get; set; } = [];
    public List<BaseLocator> BarcodeLocators { get; set; } = [];
    public List<BaseLocator> TableLocators { get; set; } = [];
    public List<BaseLocator> MailHeaderLocators { get; set; } = [];
    public List<BaseLocator> ZoneLocators { get; set; } = [];
    public List<BaseLocator> DatabaseLocators { get; set; } = [];
    public List<BaseLocator> ScriptLocators { get; set; } = [];
    public List<BaseLocator> ComboLocators { get; set; } = [];
    public List<BaseLocator> TrainableLocators { get; set; } = [];
    public List<BaseLocator> InvoiceLocators { get; set; } = [];
    public List<BaseLocator> FunctionFileLocators { get; set; } = [];
    public List<BaseLocator> ClassLocators { get; set; } = [];
    public List<BaseLocator> NlpLocators { get; set; } = [];
    public List<BaseLocator> PersonLocators { get; set; } = [];
    public List<BaseLocator> ContentMatchLocators { get; set; } = [];
    public List<BaseLocator> SelectionListLocators { get; set; } = [];
    public List<BaseLocator> SelectionListModelLocators { get; set; } = [];
    public List<BaseLocator> OnnxClassifierLocators { get; set; } = [];

    public void LoadFromXml(XmlNode xnMain)
    {
        var locatorCollectionInstanceProperties = typeof(LocatorsCollection).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        var settingsName = "Locators";
        // Properties whose names begin with All are skipped, and each remaining one must hold a
        // List<BaseLocator> or loading stops with an exception.
        foreach (var prop in locatorCollectionInstanceProperties.Where(p => !p.Name.StartsWith("All")))
        {
            var collectionWasFilled = false;
            var collection = prop.GetValue(null) as List<BaseLocator> ?? throw new InvalidOperationException($"Locators collection '{prop.Name}' is not a locator list.");
            // The list is emptied before the XML is checked, so a list with no matching element
            // ends up empty instead of keeping earlier entries.
            collection.Clear();
            var collectionNode = xnMain.SelectSingleNode(settingsName + "/" + prop.Name);
            if (collectionNode is null)
                continue;

            if (collectionNode.ChildNodes.Count > 0)
            {
                var childNode = collectionNode.FirstChild;
                if (childNode is null)
                    continue;

                // The type name comes from an AssemblyQualifiedName attribute on the first child
                // if there is one, otherwise from the element name itself; if Type.GetType cannot
                // resolve it, the list stays empty and no error is raised.
                var itemType = childNode.Attributes?["AssemblyQualifiedName"]?.Value ?? childNode.Name;
                var type = Type.GetType(itemType);
                if (type is not null)
                {
                    collectionWasFilled = true;
                    // Only child elements whose name equals the resolved type's FullName are
                    // loaded, as in Locators/ZoneLocators/<FullName>; siblings with other names
                    // are ignored.
                    var itemNodes = xnMain.SelectNodes($"{settingsName}/{prop.Name}/{type.FullName}");
                    if (itemNodes is null)
                        continue;

                    foreach (XmlNode xn in itemNodes)
                    {
                        var loadedLocator = Activator.CreateInstance(type) as BaseLocator ?? throw new InvalidOperationException($"Locator type '{type.FullName}' could not be created.");
                        var loadedSettings = loadedLocator.LoadFromXml(xn, false) as BaseLocator ?? throw new InvalidOperationException($"Locator type '{type.FullName}' did not load as a locator.");
                        var currentLocators = collection.ToArray();
                        // When Ids repeat, the first locator read is kept and later ones with the
                        // same Id are dropped.
                        if (!currentLocators.Any(p => p.Id.Equals(loadedSettings.Id)))
                            collection.Add(loadedSettings);
                    }
                }
            }

            // If a type was resolved but nothing was added, for instance because no child element
            // carries its FullName, the settings are treated as broken.
            if (collection.Count == 0 && collectionWasFilled)
                throw new Exception(settingsName + " list was not filled correctly");
        }
    }
}
