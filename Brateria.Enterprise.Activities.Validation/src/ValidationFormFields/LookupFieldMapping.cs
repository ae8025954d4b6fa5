/*
 * Pairs a lookup name with a field name and an instant-search flag. The three values round-trip
 * through a LookupFieldMapping XML element that has one child element per property.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class LookupFieldMapping
{
  public string LookupName { get; set; }

  public string FieldName { get; set; }

  public bool IsInstantSearch { get; set; }

  /// <summary>
  /// LoadFromXml reads back the same child element names used here. IsInstantSearch is written with
  /// bool.ToString(), so its text is "True" or "False".
  /// </summary>
  public virtual XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = xml.CreateElement("LookupFieldMapping");

    var xeItem = xml.CreateElement("LookupName");
    xeItem.InnerText = LookupName;
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("FieldName");
    xeItem.InnerText = FieldName;
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("IsInstantSearch");
    xeItem.InnerText = IsInstantSearch.ToString();
    xnMain.AppendChild(xeItem);

    return xnMain;
  }

  /// <summary>
  /// Overwrites all three properties from the children of xnMain and returns this, so a call can be
  /// chained after new; optional is passed to every SettingsLoader call.
  /// </summary>
  public virtual LookupFieldMapping LoadFromXml(XmlNode xnMain, bool optional)
  {
    LookupName = SettingsLoader.LoadString(xnMain, "LookupName", optional);
    FieldName = SettingsLoader.LoadString(xnMain, "FieldName", optional);
    IsInstantSearch = SettingsLoader.LoadBoolean(xnMain, "IsInstantSearch", optional);

    return this;
  }
}
