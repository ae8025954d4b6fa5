using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

/// <summary>
/// A tab page whose own name and width are saved here. Its items come from the container base.
/// </summary>
[Serializable]
public class ValidationFormTab : ValidationFormContainer
{
    public int TabWidth { get; set; }
    
    /// <summary>
    /// Saves this validationformbaseitem component to the xml file specified.
    /// The xml that belongs to this component is created as the first child.
    /// </summary>
    /// <param name="xml"></param>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // Add own main node
        var xnxBase = base.SaveToXml(xml);

        // The name is written by the tab, not the base, and LoadFromXml reads it back.
        XmlElement xn = xml.CreateElement("Name");
        xn.InnerText = Name;
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("TabWidth");
        xn.InnerText = TabWidth.ToString();
        xnxBase.AppendChild(xn);
        
        return xnxBase;
    }

    /// <summary>
    /// Loads the component from the node in the specified xml file.
    /// </summary>
    /// <param name="xnMain"></param>
    /// <returns></returns>
    public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
    {
        // Variables loaded from base
        base.LoadFromXml(xnMain, optional);
        
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        TabWidth = SettingsLoader.LoadInteger(xnMain, "TabWidth", optional);

        return this;
    }

    /// <summary>
    /// Matches by name ignoring case, and looks only one level into expanders. Deeper nesting is
    /// not searched.
    /// </summary>
    internal void RemoveField(ValidationField f)
    {
        Items.RemoveAll(p => p.Name.Equals(f.Name, StringComparison.InvariantCultureIgnoreCase));
        
        foreach (var item in Items)
        {
            if (item is ValidationFormExpander expander)
            {
                expander.Items.RemoveAll(p => p.Name.Equals(f.Name, StringComparison.InvariantCultureIgnoreCase));
            }
        }
    }
}
