/*
 * A static text item that stores a Text value as an element after the base item's name and
 * alignment elements, and restores it on load.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormLabel : ValidationFormBaseItem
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

  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    Text = SettingsLoader.LoadString(xnMain, "Text", optional);

    return this;
  }
}
