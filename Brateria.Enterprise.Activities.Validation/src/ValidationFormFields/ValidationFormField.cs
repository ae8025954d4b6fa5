/*
 * A form item bound to a validation field by name, with optional label text stored after the base
 * elements. It counts as showing a field when its Name matches that field's name, ignoring case.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormField : ValidationFormBaseItem
{
  /// <summary>
  /// Copies the field's name into the label only; Name itself is left unset here.
  /// </summary>
  public ValidationFormField(ValidationField field)
  {
    LabelText = field.Name;
  }

  public ValidationFormField()
  {
  }

  public string LabelText { get; set; }

  public bool HasLabel => !string.IsNullOrWhiteSpace(LabelText);

  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);

    var xeItem = xml.CreateElement("LabelText");
    xeItem.InnerText = LabelText;
    xnMain.AppendChild(xeItem);

    return xnMain;
  }

  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    LabelText = SettingsLoader.LoadString(xnMain, "LabelText", optional);

    return this;
  }

  public override bool IsFieldVisible(ValidationField f)
  {
    // Name must be non-null or this throws a NullReferenceException; with case ignored, "Amount"
    // matches "AMOUNT".
    return Name.Equals(f.Name, StringComparison.InvariantCultureIgnoreCase);
  }
}
