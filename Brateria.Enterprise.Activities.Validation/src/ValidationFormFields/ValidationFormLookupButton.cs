/*
 * Describes a form button that opens a lookup, and persists it as XML. Setting LookupType replaces
 * LookupTypeObject with a fresh object of the matching kind. Validation, copy-paste storage and
 * component-id queries are all passed straight to that object. LoadFromXml therefore reads
 * LookupType before it hands the nested lookup element to the new object. IconPath resolves Icon
 * to a PNG file in an icons folder beside the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormLookupButton : ValidationFormBaseItem
{
    /// <summary>
    /// Backing field for LookupType; only its setter keeps this value and LookupTypeObject in step.
    /// </summary>
    private ValidationFormLookupTypes _lookupType;

    public string Text { get; set; }
    public string TranslatedText { get; set; }

    public int TabIndex { get; set; }

    public Shortcuts Shortcut { get; set; }

    public string DialogTitle { get; set; }

    public string Icon { get; set; }

    /// <summary>
    /// Get the physical path of the selected icon. If no icon is provided returns null.
    /// </summary>
    public string IconPath
    {
        get
        {
            // A blank Icon yields null; otherwise a value such as "search" maps to search.png in
            // the icons folder.
            if (string.IsNullOrWhiteSpace(Icon))
            {
                return null;
            }
            return Path.Combine(GetIconsDirectory(), Icon + ".png");
        }
    }

    public ValidationFormLookupTypes LookupType
    {
        get => _lookupType;
        set
        {
            _lookupType = value;
            // Every assignment, even of the current value, discards the previous LookupTypeObject
            // and its settings; an enum value outside the three cases throws.
            switch (_lookupType)
            {
                case ValidationFormLookupTypes.ValidationRule:
                    LookupTypeObject = new ValidationFormLookupValidationRule();
                    break;
                case ValidationFormLookupTypes.LocalDatabase:
                    LookupTypeObject = new ValidationFormLookupLocalDatabase();
                    break;
                case ValidationFormLookupTypes.RelationalDatabase:
                    LookupTypeObject = new ValidationFormLookupRelationalDatabase();
                    break;
                default:
                    throw new Exception($"Unknown validation form lookup type: {_lookupType}");
            }
        }
    }

    /// <summary>
    /// Null until LookupType is first assigned, so every method below that delegates to it needs
    /// LookupType set first.
    /// </summary>
    public ValidationFormLookupBase LookupTypeObject { get; set; }

    /// <summary>
    /// Saves this validationformbaseitem component to the xml file specified.
    /// The xml that belongs to this component is created as the first child.
    /// </summary>
    /// <param name="xml"></param>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // Add own main node
        var xnxBase = base.SaveToXml(xml);

        // TabIndex, LookupType and Shortcut are stored as integers and cast back on load, so
        // renumbering either enum changes how saved files read.
        XmlElement xn = xml.CreateElement("TabIndex");
        xn.InnerText = TabIndex.ToString();
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("Text");
        xn.InnerText = Text;
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("DialogTitle");
        xn.InnerText = DialogTitle;
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("Icon");
        xn.InnerText = Icon;
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("LookupType");
        xn.InnerText = ((int)LookupType).ToString();
        xnxBase.AppendChild(xn);
        
        xn = xml.CreateElement("Shortcut");
        xn.InnerText = ((int)Shortcut).ToString();
        xnxBase.AppendChild(xn);

        // The lookup object's element is nested inside this item's element; LoadFromXml looks it
        // up as the child named ValidationFormLookup.
        xnxBase.AppendChild(LookupTypeObject.SaveToXml(xml));

        return xnxBase;
    }

    /// <summary>
    /// Loads the component from the node in the specified xml file.
    /// </summary>
    /// <param name="xnMain"></param>
    /// <returns></returns>
    public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
    {
        // Variables loaded from base
        base.LoadFromXml(xnMain, optional);
        
        TabIndex = SettingsLoader.LoadInteger(xnMain, "TabIndex", optional);
        Text = SettingsLoader.LoadString(xnMain, "Text", optional);
        DialogTitle = SettingsLoader.LoadString(xnMain, "DialogTitle", optional);
        Icon = SettingsLoader.LoadString(xnMain, "Icon", optional);
        // Must run before the nested load below: this setter replaces LookupTypeObject and would
        // discard anything loaded into the old object.
        LookupType = (ValidationFormLookupTypes)SettingsLoader.LoadInteger(xnMain, "LookupType", optional);
        Shortcut = (Shortcuts)SettingsLoader.LoadInteger(xnMain, "Shortcut", optional);

        // If no ValidationFormLookup child exists, SelectSingleNode returns null, and that null is
        // passed on as is.
        LookupTypeObject.LoadFromXml(xnMain.SelectSingleNode("ValidationFormLookup"), optional);

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var result = new List<ValidateResult>();
        
        // Only the lookup object's checks are reported; the button's own text, icon and shortcut
        // are not validated.
        result.AddRange(LookupTypeObject.Validate());
        
        return result;
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
        // Copy-paste support: storing, restoring, listing children and finding or replacing ids
        // are all answered by the lookup object alone.
        LookupTypeObject.UpdateFromStored(logic);
    }

    public override void StoreItems()
    {
        LookupTypeObject.StoreItems();
    }

    public override void UnStoreItems()
    {
        LookupTypeObject.UnStoreItems();
    }

    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        return LookupTypeObject.GetChildComponents();
    }

    public override bool HasComponentId(Guid id)
    {
        return LookupTypeObject.HasComponentId(id);
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        LookupTypeObject.ReplaceComponentId(oldId, newId);
    }

    private string GetIconsDirectory()
    {
        // The assembly location is turned into a URI path and unescaped, so characters such as
        // spaces (%20) come back literally; the icons folder sits in that file's directory.
        string assemblyFile = Assembly.GetExecutingAssembly().Location;
        UriBuilder uri = new UriBuilder(assemblyFile);
        string assemblyDirPath = Uri.UnescapeDataString(uri.Path);
        return Path.Combine(Path.GetDirectoryName(assemblyDirPath), "icons");
    }
}
