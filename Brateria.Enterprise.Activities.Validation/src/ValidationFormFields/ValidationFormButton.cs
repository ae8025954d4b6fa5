/*
 * A form button extends the base item with text, a tab index, a shortcut and an icon name. These
 * are written to XML after the base elements and read back in the same way. The icon name is
 * resolved to a PNG path in an icons folder beside the executing assembly.
 */
using System.IO;
using System.Reflection;
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormButton : ValidationFormBaseItem
{
  public string Text { get; set; }

  public string TranslatedText { get; set; }

  public int TabIndex { get; set; }

  public Shortcuts Shortcut { get; set; }

  public string Icon { get; set; }

  /// <summary>
  /// Null when Icon is null or whitespace; otherwise an Icon of "save" gives &lt;assembly
  /// folder&gt;/icons/save.png. The directory is recomputed on every read.
  /// </summary>
  public string IconPath => string.IsNullOrWhiteSpace(Icon) ? null : Path.Combine(GetIconsDirectory(), Icon + ".png");

  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);

    var xeItem = xml.CreateElement("TabIndex");
    xeItem.InnerText = TabIndex.ToString();
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("Text");
    xeItem.InnerText = Text;
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("Shortcut");
    xeItem.InnerText = ((int) Shortcut).ToString();
    xnMain.AppendChild(xeItem);

    xeItem = xml.CreateElement("Icon");
    xeItem.InnerText = Icon;
    xnMain.AppendChild(xeItem);

    return xnMain;
  }

  /// <summary>
  /// Loads the base fields first and then the button's own; Shortcut comes back as the stored
  /// integer cast to Shortcuts.
  /// </summary>
  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    TabIndex = SettingsLoader.LoadInteger(xnMain, "TabIndex", optional);
    Text = SettingsLoader.LoadString(xnMain, "Text", optional);
    Shortcut = (Shortcuts) SettingsLoader.LoadInteger(xnMain, "Shortcut", optional);
    Icon = SettingsLoader.LoadString(xnMain, "Icon", optional);

    return this;
  }

  /// <summary>
  /// Starts from the executing assembly's Location, passes it through UriBuilder and unescapes the
  /// path, then takes its directory and appends "icons".
  /// </summary>
  private string GetIconsDirectory()
  {
    var codeBase = Assembly.GetExecutingAssembly().Location;
    var uri = new UriBuilder(codeBase);
    var fullPath = Uri.UnescapeDataString(uri.Path);
    return Path.Combine(Path.GetDirectoryName(fullPath), "icons");
  }
}
