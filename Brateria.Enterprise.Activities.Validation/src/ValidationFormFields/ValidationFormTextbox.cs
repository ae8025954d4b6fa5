using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

/// <summary>
/// A form text box field that adds a height to the base field settings.
/// </summary>
[Serializable]
public class ValidationFormTextBox : ValidationFormField
{
    public int Height { get; set; }
    
    /// <summary>
    /// Saves this validationformbaseitem component to the xml file specified.
    /// The xml that belongs to this component is created as the first child.
    /// </summary>
    /// <param name="xml"></param>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // Add own main node
        var xmlBase = base.SaveToXml(xml);

        XmlElement xn = xml.CreateElement("Height");
        xn.InnerText = Height.ToString();
        xmlBase.AppendChild(xn);
        
        return xmlBase;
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
        
        Height = SettingsLoader.LoadInteger(xnMain, "Height", optional);
        // Saved heights under 28, negatives included, are set to 0. Heights of 28 and above are
        // kept.
        if (Height < 28)
        {
            Height = 0;
        }

        return this;
    }
}
