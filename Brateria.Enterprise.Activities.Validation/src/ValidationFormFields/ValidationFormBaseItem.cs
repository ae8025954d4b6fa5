/*
 * Abstract root of the form item tree: every item has a name and three alignment settings, and
 * serializes itself to an XML element named after its runtime class. It implements IItemsCopyPaste
 * with do-nothing defaults. Subclasses override SaveToXml and LoadFromXml by calling the base
 * first and then adding or reading their own elements. Containers override the copy-paste and
 * visibility members to forward them to their children.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields
{
  [Serializable]
  public abstract class ValidationFormBaseItem : IItemsCopyPaste
  {

    public DesignFieldHorizontalAlignment HorizontalAlignment { get; set; }

    public DesignFieldHorizontalContentAlignment HorizontalContentAlignment { get; set; }

    public DesignFieldVerticalContentAlignment VerticalContentAlignment { get; set; }

    public virtual string Name { get; set; }

    /// <summary>
    /// The element is named GetType().Name, so a button's element is "ValidationFormButton".
    /// ValidationFormContainer.LoadFromXml picks the class to construct from that name, so renaming
    /// a subclass causes its stored XML to be skipped on load. Enums are stored as their integer
    /// values.
    /// </summary>
    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
      var xnMain = xml.CreateElement(GetType().Name);

      var xeItem = xml.CreateElement("Name");
      xeItem.InnerText = Name;
      xnMain.AppendChild(xeItem);

      xeItem = xml.CreateElement("HorizontalAlignment");
      xeItem.InnerText = ((int) HorizontalAlignment).ToString();
      xnMain.AppendChild(xeItem);

      xeItem = xml.CreateElement("HorizontalContentAlignment");
      xeItem.InnerText = ((int) HorizontalContentAlignment).ToString();
      xnMain.AppendChild(xeItem);

      xeItem = xml.CreateElement("VerticalContentAlignment");
      xeItem.InnerText = ((int) VerticalContentAlignment).ToString();
      xnMain.AppendChild(xeItem);

      return xnMain;
    }

    /// <summary>
    /// Reads back what SaveToXml wrote, casting the stored integers straight to the enum types, and
    /// returns this so callers can chain it after construction.
    /// </summary>
    public virtual ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
    {
      Name = SettingsLoader.LoadString(xnMain, "Name", optional);

      HorizontalAlignment =
        (DesignFieldHorizontalAlignment) SettingsLoader.LoadInteger(xnMain, "HorizontalAlignment", optional);

      HorizontalContentAlignment =
        (DesignFieldHorizontalContentAlignment) SettingsLoader.LoadInteger(xnMain, "HorizontalContentAlignment",
          optional);

      VerticalContentAlignment =
        (DesignFieldVerticalContentAlignment) SettingsLoader.LoadInteger(xnMain, "VerticalContentAlignment", optional);

      return this;
    }

    public virtual List<ValidateResult> Validate()
    {
      var result = new List<ValidateResult>();

      return result;
    }

    /// <summary>
    /// Returns false by default; ValidationFormField matches by name, and containers ask their
    /// children.
    /// </summary>
    public virtual bool IsFieldVisible(ValidationField f)
    {
      return false;
    }

    public virtual void UpdateFromStored(RulePasteLogic logic)
    {
    }

    public virtual void StoreItems()
    {
    }

    public virtual void UnStoreItems()
    {
    }

    /// <summary>
    /// A leaf item owns no components, so this returns an empty sequence.
    /// </summary>
    public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
      return Array.Empty<IItemsCopyPaste>();
    }

    public virtual bool HasComponentId(Guid id)
    {
      return false;
    }

    public virtual void ReplaceComponentId(Guid oldId, Guid newId)
    {
    }
  }
}
