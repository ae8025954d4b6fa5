/*
 * A checkbox form field that adds a Text value, stored as a Text element after the field's base
 * elements and read back the same way.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormCheckbox : ValidationFormField
{
  public string Text { get; set; }

  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);

    var xeItem = xml.CreateElement("Text");
    xeItem.InnerText = Text;
    xnMain.AppendChild(xeItem);

    return xnMain;
  }

  /// <summary>
  /// The base call loads name, alignment and LabelText before Text is read.
  /// </summary>
  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    Text = SettingsLoader.LoadString(xnMain, "Text", optional);

    return this;
  }
}
