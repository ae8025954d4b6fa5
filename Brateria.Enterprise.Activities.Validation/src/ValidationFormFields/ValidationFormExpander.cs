/*
 * A collapsible container that adds a header text and an expanded flag to the container's XML.
 * Both values are read back after the children are loaded.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormExpander : ValidationFormContainer
{
  /// <summary>
  /// New expanders start expanded; loading from XML overwrites this with the stored flag.
  /// </summary>
  public ValidationFormExpander()
  {
    IsExpanded = true;
  }

  public string Header { get; set; }

  public bool IsExpanded { get; set; }

  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);

    var xeItem = xml.CreateElement("Header");
    xeItem.InnerText = Header;
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("IsExpanded");
    xeItem.InnerText = IsExpanded.ToString();
    xnMain.AppendChild(xeItem);

    return xnMain;
  }

  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    IsExpanded = SettingsLoader.LoadBoolean(xnMain, "IsExpanded", optional);

    Header = SettingsLoader.LoadString(xnMain, "Header", optional);

    return this;
  }
}
