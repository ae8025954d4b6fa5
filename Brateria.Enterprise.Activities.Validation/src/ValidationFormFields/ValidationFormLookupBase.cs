/*
 * Holds lookup configuration: a list of field visibility entries and a list of field mappings.
 * Both are saved as child lists of a ValidationFormLookup element and rebuilt from them on load.
 * It also keeps a lazily created list of stored components for copy-paste. Subclasses fill that
 * list in StoreItems, GetChildComponents exposes it, and UnStoreItems releases and empties it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormLookupBase : IItemsCopyPaste
{
  private List<IItemsCopyPaste> _storedComponents;

  public ValidationFormLookupBase()
  {
    FieldVisibilities = new List<LookupFieldVisibility>();
    FieldMappings = new List<LookupFieldMapping>();
  }

  public List<LookupFieldVisibility> FieldVisibilities { get; set; }

  public List<LookupFieldMapping> FieldMappings { get; set; }

  public virtual XmlElement SaveToXml(XmlDocument xml)
  {
    // The root element name is fixed here, unlike form items, so every subclass writes the same
    // root name.
    var xnMain = xml.CreateElement("ValidationFormLookup");

    var xmlItems = xml.CreateElement("FieldVisibilities");

    foreach (var item in FieldVisibilities)
    {
      xmlItems.AppendChild(item.SaveToXml(xml));
    }

    xnMain.AppendChild(xmlItems);

    xmlItems = xml.CreateElement("FieldMappings");

    foreach (var item in FieldMappings)
    {
      xmlItems.AppendChild(item.SaveToXml(xml));
    }

    xnMain.AppendChild(xmlItems);

    return xnMain;
  }

  public virtual ValidationFormLookupBase LoadFromXml(XmlNode xnMain, bool optional)
  {
    // Each list is cleared before reading, so repeated loads replace rather than append. Only
    // LookupFieldVisibility children inside FieldVisibilities are taken.
    FieldVisibilities.Clear();
    var xnl = xnMain.SelectNodes("FieldVisibilities/LookupFieldVisibility");

    foreach (XmlNode xn in xnl)
    {
      var item = new LookupFieldVisibility();

      FieldVisibilities.Add(item.LoadFromXml(xn, optional));
    }

    FieldMappings.Clear();
    xnl = xnMain.SelectNodes("FieldMappings/LookupFieldMapping");

    foreach (XmlNode xn in xnl)
    {
      var item = new LookupFieldMapping();

      FieldMappings.Add(item.LoadFromXml(xn, optional));
    }

    return this;
  }

  public virtual List<ValidateResult> Validate()
  {
    var result = new List<ValidateResult>();

    return result;
  }

  /// <summary>
  /// Created on first read, so it never returns null; UnStoreItems checks the field directly so it
  /// does not create a list just to clear it.
  /// </summary>
  public List<IItemsCopyPaste> StoredComponents
  {
    get
    {
      if (_storedComponents == null)
      {
        _storedComponents = new List<IItemsCopyPaste>();
      }

      return _storedComponents;
    }
  }

  public virtual void StoreItems()
  {
  }

  /// <summary>
  /// Calls UnStoreItems on each stored component and then empties the list, so nested stored items
  /// are released too.
  /// </summary>
  public virtual void UnStoreItems()
  {
    if (_storedComponents == null)
    {
      return;
    }

    _storedComponents.ForEach(p => p.UnStoreItems());
    _storedComponents.Clear();
  }

  public virtual void UpdateFromStored(RulePasteLogic logic)
  {
  }

  public virtual bool HasComponentId(Guid id)
  {
    return false;
  }

  public virtual void ReplaceComponentId(Guid oldId, Guid newId)
  {
  }

  /// <summary>
  /// Enumerates StoredComponents, so the result stays empty until a subclass's StoreItems has added
  /// something.
  /// </summary>
  public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
  {
    foreach (var comp in StoredComponents)
    {
      yield return comp;
    }
  }
}
