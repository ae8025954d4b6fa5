/*
 * A combobox form field that adds a content type, stored as an integer ContentType element after
 * the field's elements. Its validation and copy-paste overrides return an empty list or do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormCombobox : ValidationFormField
{
  private ComboboxContentTypes _contentType;

  public ComboboxContentTypes ContentType
  {
    get => _contentType;
    set => _contentType = value;
  }

  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);

    var xeItem = xml.CreateElement("ContentType");
    xeItem.InnerText = ((int) ContentType).ToString();
    xnMain.AppendChild(xeItem);

    return xnMain;
  }

  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    // The loaded integer is cast straight to ComboboxContentTypes, so a number with no matching
    // member still loads without error.
    ContentType = (ComboboxContentTypes) SettingsLoader.LoadInteger(xnMain, "ContentType", optional);

    return this;
  }

  public override List<ValidateResult> Validate()
  {
    var result = new List<ValidateResult>();

    return result;
  }

  public override void UpdateFromStored(RulePasteLogic logic)
  {
  }

  public override void StoreItems()
  {
  }

  public override void UnStoreItems()
  {
  }
}
