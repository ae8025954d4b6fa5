using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

/// <summary>
/// One table column. It is also the base for the check box and combo box columns, which change no
/// behavior here.
/// </summary>
[Serializable]
public class ValidationFormTableTextbox
{
    private string _displayName;
    
    /// <summary>
    /// Determines if the field is visible or not in the table in validation.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// The name of the field.
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// Determines if the field should be read only in the table in validation.
    /// </summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// The width of the column in the table in validation.
    /// </summary>
    public int Width { get; set; } = 150;

    /// <summary>
    /// Determines if the width of the column should automatically fill in the available space.
    /// </summary>
    public bool IsWidthFill { get; set; }

    /// <summary>
    /// Determines if the width of the column should automatically change to fit the content. Overrides other width forcing properties.
    /// </summary>
    public bool IsWidthAuto { get; set; }

    /// <summary>
    /// The displayed name of the column in validation.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // A blank display name falls back to Name, so the header is never empty while Name is
            // set.
            if (string.IsNullOrWhiteSpace(_displayName))
            {
                return Name;
            }
            return _displayName;
        }
        set { _displayName = value; }
    }

    /// <summary>
    /// Saves this validationformbaseitem component to the xml file specified.
    /// The xml that belongs to this component is created as the first child.
    /// </summary>
    /// <param name="xml"></param>
    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        // Add own main node
        var xnxMain = xml.CreateElement(GetType().Name);

        XmlElement xn = xml.CreateElement("Name");
        xn.InnerText = Name;
        xnxMain.AppendChild(xn);
        
        xn = xml.CreateElement("DisplayName");
        // Writes the raw field, not the getter, so the Name fallback is never saved and later
        // renames still show.
        xn.InnerText = _displayName;
        xnxMain.AppendChild(xn);
        
        xn = xml.CreateElement("IsVisible");
        xn.InnerText = IsVisible.ToString();
        xnxMain.AppendChild(xn);
        
        xn = xml.CreateElement("IsReadOnly");
        xn.InnerText = IsReadOnly.ToString();
        xnxMain.AppendChild(xn);

        xn = xml.CreateElement("Width");
        xn.InnerText = Width.ToString();
        xnxMain.AppendChild(xn);
        
        xn = xml.CreateElement("IsWidthAuto");
        xn.InnerText = IsWidthAuto.ToString();
        xnxMain.AppendChild(xn);
        
        xn = xml.CreateElement("IsWidthFill");
        xn.InnerText = IsWidthFill.ToString();
        xnxMain.AppendChild(xn);

        return xnxMain;
    }

    /// <summary>
    /// Loads the component from the node in the specified xml file.
    /// </summary>
    /// <param name="xnMain"></param>
    /// <returns></returns>
    public virtual ValidationFormTableTextbox LoadFromXml(XmlNode xnMain, bool optional)
    {
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        // Goes through the setter, so an empty saved value restores the Name fallback on read.
        DisplayName = SettingsLoader.LoadString(xnMain, "DisplayName", optional);
        IsVisible = SettingsLoader.LoadBoolean(xnMain, "IsVisible", optional);
        IsReadOnly = SettingsLoader.LoadBoolean(xnMain, "IsReadOnly", optional);
        Width = SettingsLoader.LoadInteger(xnMain, "Width", optional);
        IsWidthAuto = SettingsLoader.LoadBoolean(xnMain, "IsWidthAuto", optional);
        IsWidthFill = SettingsLoader.LoadBoolean(xnMain, "IsWidthFill", optional);

        return this;
    }
}
