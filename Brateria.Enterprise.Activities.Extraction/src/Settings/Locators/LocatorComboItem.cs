/*
 * Represents a combo box entry that refers to a locator, and optionally one of its fields, by Guid
 * only. The objects are looked up again on each property read, through the GetLocator event when a
 * handler is attached and otherwise through LocatorsCollection. The two ids are written to XML and
 * read back, and Validate reports a missing locator or a multi-field locator that has no field.
 * StoreItems keeps a reference to the resolved locator for copy-paste, and GetChildComponents
 * exposes that reference as the only child.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// An item in locator combobox. This is either a zone or a custom locator
/// </summary>
[Serializable]
public class LocatorComboItem
{
    /// <summary>
    /// The event is static and shared by all instances. With several handlers attached, only the
    /// last handler's return value is used.
    /// </summary>
    public static event Func<Guid, Common.Interfaces.ILocator> GetLocator;

    public LocatorComboItem()
    {

    }
    /// <summary>
    /// The setters store only the ids, not the objects that were passed in.
    /// </summary>
    public LocatorComboItem(Common.Interfaces.ILocator loc, ILocatorField locField)
    {
        Locator = loc;
        LocatorField = locField;
    }

    public Guid LocatorId { get; set; }
    public Guid LocatorFieldId { get; set; }

    public Common.Interfaces.ILocator Locator
    {
        get
        {
            // An empty id means no locator, so no lookup is made.
            if (LocatorId.Equals(Guid.Empty))
                return null;

            //Get the reference locator for this, so it will use a different location collection if any
            if (GetLocator != null)
                return GetLocator(LocatorId);
            else
                return LocatorsCollection.GetItem(LocatorId);
        }
        set
        {
            if (value == null)
            {
                LocatorId = Guid.Empty;
            }
            else
            {
                // The value must implement IGuidIdentified, otherwise the as-cast yields null and
                // reading Id throws.
                LocatorId = (value as IGuidIdentified).Id;
            }
        }
    }

    public ILocatorField LocatorField
    {
        get
        {
            // Each Locator access runs the lookup again. The field is searched by id in the list
            // of the matching concrete type, and any other locator type gives null.
            if (Locator is TableLocator)
                return (Locator as TableLocator).TableLocatorFields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is MailHeaderLocator)
                return (Locator as MailHeaderLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is ZoneLocator)
                return (Locator as ZoneLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is DatabaseLocator)
                return (Locator as DatabaseLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is TrainableLocator)
                return (Locator as TrainableLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is InvoiceLocator)
                return (Locator as InvoiceLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is FunctionFileLocator)
                return (Locator as FunctionFileLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is ClassLocator)
                return (Locator as ClassLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            else if (Locator is NlpLocator)
                return (Locator as NlpLocator).Fields.FirstOrDefault(p => p.Id == LocatorFieldId);
            return null;
        }
        set
        {
            if (value == null)
            {
                LocatorFieldId = Guid.Empty;
            }
            else
            {
                LocatorFieldId = value.Id;
            }
        }
    }

    public string Description
    {
        get
        {
            // This requires a locator that can be resolved, because a null Locator throws here.
            return Locator.Name + (LocatorField != null ? "." + LocatorField.Name : "");
        }
    }

    public XmlElement SaveToXml(XmlDocument xml)
    {
        // The result looks like
        // <LocatorComboItem><LocatorId/><LocatorFieldId/></LocatorComboItem>, holding only the two
        // ids.
        XmlElement xe = xml.CreateElement("LocatorComboItem");

        XmlElement xe2 = xml.CreateElement("LocatorId");
        xe2.InnerText = LocatorId.ToString();
        xe.AppendChild(xe2);

        xe2 = xml.CreateElement("LocatorFieldId");
        xe2.InnerText = LocatorFieldId.ToString();
        xe.AppendChild(xe2);

        return xe;
    }

    /// <summary>
    /// Returning this allows the call to be chained after construction.
    /// </summary>
    public LocatorComboItem LoadFromXml(XmlNode xnMain, bool optional)
    {
        LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
        LocatorFieldId = SettingsLoader.LoadGuid(xnMain, "LocatorFieldId", optional);

        return this;
    }

    public List<ValidateResult> Validate()
    {
        List<ValidateResult> list = new List<ValidateResult>();

        if (Locator == null)
        {
            list.Add(new ValidateResult("ComboLocator item has no valid locator set"));
        }
        else if (Locator is IDatabaseLocator || Locator is IZoneLocator || Locator is ITableLocator || Locator is IInvoiceLocator
            || Locator is ITrainableLocator || Locator is IFunctionFileLocator)
        {
            if (LocatorField == null)
            { 
                list.Add(new ValidateResult("ComboLocator item '" + Locator.Name + "' is a multi field locator and a subfield needs to be specified"));
            }
        }

        return list;
    }

    //Stores the locator
    public BaseLocator StoredLocator { get; set; }

    //Stores the items
    public void StoreItems()
    {
        if (Locator != null)
        {
            Locator.StoreItems();
            // StoredLocator stays null if the resolved locator is not a BaseLocator, even though
            // its items were already stored.
            StoredLocator = Locator as BaseLocator;
        }
    }

    public void UnStoreItems()
    {
        if (StoredLocator != null)
        {
            StoredLocator.UnStoreItems();
        }
        // The reference is cleared in every case, so a second call does nothing.
        StoredLocator = null;
    }

    public void UpdateFromStored(RulePasteLogic logic)
    {
    }

    /// <summary>
    /// This yields nothing until StoreItems has captured a locator.
    /// </summary>
    public IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        if (StoredLocator != null)
        {
            yield return StoredLocator;
        }
    }
}
