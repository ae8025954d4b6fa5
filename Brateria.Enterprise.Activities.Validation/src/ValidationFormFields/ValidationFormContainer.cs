/*
 * An item holding an ordered list of child form items plus a column-width string. Serialization,
 * visibility checks and copy-paste calls are forwarded to every child in list order. On save the
 * children go under an Items element. On load, each child element's name picks which item class to
 * construct, so the element name written by ValidationFormBaseItem.SaveToXml links the two sides.
 * Nested containers repeat this process, so a whole form tree is saved or loaded from its root.
 */
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Linq;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormContainer : ValidationFormBaseItem
{
  /// <summary>
  /// Starts with an empty Items list and a ColWidths of "100"; LoadFromXml later replaces ColWidths
  /// with the stored value.
  /// </summary>
  public ValidationFormContainer()
  {
    Items = new List<ValidationFormBaseItem>();
    ColWidths = "100";
  }

  public string ColWidths { get; set; }

  /// <summary>
  /// Searches depth-first in Items order and returns the first table whose HasField accepts
  /// fieldName. It descends only into expanders and returns null if nothing matches.
  /// </summary>
  public ValidationFormTable GetFieldTable(string fieldName)
  {
    foreach (var item in Items)
    {
      if (item is ValidationFormTable itemTable && itemTable.HasField(fieldName))
      {
        return itemTable;
      }

      if (item is ValidationFormExpander itemExp)
      {
        var th = itemExp.GetFieldTable(fieldName);
        if (th != null)
        {
          return th;
        }
      }
    }

    return null;
  }

  /// <summary>
  /// True if any child reports the field as visible; with no items, Any yields false.
  /// </summary>
  public override bool IsFieldVisible(ValidationField f)
  {
    return Items.Any(p => p.IsFieldVisible(f));
  }

  public List<ValidationFormBaseItem> Items { get; set; }

  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);

    var xeItem = xml.CreateElement("ColWidths");
    xeItem.InnerText = ColWidths;
    xnMain.AppendChild(xeItem);

    // save items
    XmlNode xeItems = xml.CreateElement("Items");
    xnMain.AppendChild(xeItems);

    foreach (var item in Items)
    {
      xeItems.AppendChild(item.SaveToXml(xml));
    }

    return xnMain;
  }

  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    ColWidths = SettingsLoader.LoadString(xnMain, "ColWidths", optional);

    // load items
    var xnlItems = xnMain.SelectNodes("Items/*");

    // Clears Items first, so loading twice replaces the children instead of appending duplicates.
    Items.Clear();

    foreach (XmlNode xn in xnlItems)
    {
      // Element names not in this list map to null and are skipped, so unrecognized items are left
      // out of the loaded tree.
      var item = xn.Name switch
      {
        nameof(ValidationFormButton) => new ValidationFormButton(),
        nameof(ValidationFormLookupButton) => new ValidationFormLookupButton(),
        nameof(ValidationFormCheckbox) => new ValidationFormCheckbox(),
        nameof(ValidationFormCombobox) => new ValidationFormCombobox(),
        nameof(ValidationFormExpander) => new ValidationFormExpander(),
        nameof(ValidationFormCombiner) => new ValidationFormCombiner(),
        nameof(ValidationFormLabel) => new ValidationFormLabel(),
        nameof(ValidationFormPlaceHolder) => new ValidationFormPlaceHolder(),
        nameof(ValidationFormTable) => new ValidationFormTable(),
        nameof(ValidationFormTextBox) => new ValidationFormTextBox(),
        _ => (ValidationFormBaseItem)null
      };

      if (item == null)
      {
        continue;
      }

      Items.Add(item.LoadFromXml(xn, optional));
    }

    return this;
  }

  public override void UpdateFromStored(RulePasteLogic logic)
  {
    foreach (var item in Items)
    {
      item.UpdateFromStored(logic);
    }
  }

  public override void StoreItems()
  {
    foreach (var item in Items)
    {
      item.StoreItems();
    }
  }

  public override void UnStoreItems()
  {
    foreach (var item in Items)
    {
      item.UnStoreItems();
    }
  }

  /// <summary>
  /// Yields only what the children return, not the children themselves, so base items contribute
  /// nothing and results come only from items that override this.
  /// </summary>
  public override IEnumerable<IItemsCopyPaste> GetChildComponents()
  {
    foreach (var additionalVar in Items)
    foreach (var comp in additionalVar.GetChildComponents())
    {
      yield return comp;
    }
  }

  public override bool HasComponentId(Guid id)
  {
    return Items.Any(p => p.HasComponentId(id));
  }

  public override void ReplaceComponentId(Guid oldId, Guid newId)
  {
    foreach (var item in Items)
    {
      item.ReplaceComponentId(oldId, newId);
    }
  }
}
