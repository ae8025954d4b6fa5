/*
 * Records whether a named lookup field is shown and under which display name. These values are
 * stored as a LookupFieldVisibility XML element whose children are read back by element name.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class LookupFieldVisibility
{
  /// <summary>
  ///   Original Lookup Field Name
  /// </summary>
  public string Name { get; set; }

  /// <summary>
  ///   Indicate if exist in Grid
  /// </summary>
  public bool IsVisible { get; set; }

  public string DisplayName { get; set; }

  /// <summary>
  /// Writes Name, DisplayName and then IsVisible; LoadFromXml passes the same element names, and
  /// IsVisible is stored as "True" or "False".
  /// </summary>
  public virtual XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = xml.CreateElement("LookupFieldVisibility");
    var xeItem = xml.CreateElement("Name");
    xeItem.InnerText = Name;
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("DisplayName");
    xeItem.InnerText = DisplayName;
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("IsVisible");
    xeItem.InnerText = IsVisible.ToString();
    xnMain.AppendChild(xeItem);

    return xnMain;
  }

  /// <summary>
  /// Replaces all three properties and returns this, so the result can go straight into a list, as
  /// ValidationFormLookupBase.LoadFromXml does.
  /// </summary>
  public virtual LookupFieldVisibility LoadFromXml(XmlNode xnMain, bool optional)
  {
    Name = SettingsLoader.LoadString(xnMain, "Name", optional);
    DisplayName = SettingsLoader.LoadString(xnMain, "DisplayName", optional);
    IsVisible = SettingsLoader.LoadBoolean(xnMain, "IsVisible", optional);

    return this;
  }
}
