using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

/// <summary>
/// A table on the form. Its columns are table text box fields, which may be the check box or combo
/// box subclasses.
/// </summary>
[Serializable]
public class ValidationFormTable : ValidationFormBaseItem
{
    private List<ValidationFormTableTextbox> _fields;

    /// <summary>
    /// Constructor.
    /// </summary>
    public ValidationFormTable()
    {
        // Each new table gets a fresh id. Loading from XML overwrites it with the saved one.
        Id = Guid.NewGuid();
        IsVisible = true;
    }

    /// <summary>
    /// The guid of this item. 
    /// </summary>
    public Guid Id { get; set; }
    
    /// <summary>
    /// The display name.
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    /// Determines if this field should be visible or not in the design screen.
    /// </summary>
    public bool IsVisible { get; set; }

    /// <summary>
    /// Defines if the table is allowed to be empty.
    /// </summary>
    public bool AllowEmptyTable { get; set; }

    /// <summary>
    /// A collection of the available fields that can be displayed in the table. Settable so that a
    /// copy (ObjectCopier, which keeps writable properties only) keeps the columns.
    /// </summary>
    public List<ValidationFormTableTextbox> Fields
    {
        get
        {
            // Created on first read, so Fields is never null and callers can add without a check.
            if (_fields == null)
            {
                _fields = new List<ValidationFormTableTextbox>();
            }
            return _fields;
        }
        set
        {
            _fields = value;
        }
    }

    public bool HasField(string fieldName)
    {
        // Column names match ignoring case.
        return Fields.Any(p => p.Name.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Saves this validationformbaseitem component to the xml file specified.
    /// The xml that belongs to this component is created as the first child.
    /// </summary>
    /// <param name="xml"></param>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // Add own main node
        var xnxBase = base.SaveToXml(xml);
        
        XmlElement xn = xml.CreateElement("DisplayName");
        xn.InnerText = DisplayName;
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("Id");
        xn.InnerText = Id.ToString();
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("IsVisible");
        xn.InnerText = IsVisible.ToString();
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("AllowEmptyTable");
        xn.InnerText = AllowEmptyTable.ToString();
        xnxBase.AppendChild(xn);

        xn = xml.CreateElement("Fields");
        xnxBase.AppendChild(xn);

        // Each column writes an element named after its own class, and LoadFromXml uses that name
        // to pick the type.
        foreach (var field in Fields)
        {
            xn.AppendChild(field.SaveToXml(xml));
        }
        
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
        
        DisplayName = SettingsLoader.LoadString(xnMain, "DisplayName", optional);
        Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
        IsVisible = SettingsLoader.LoadBoolean(xnMain, "IsVisible", optional);
        AllowEmptyTable = SettingsLoader.LoadBoolean(xnMain, "AllowEmptyTable", optional);

        XmlNodeList xn = xnMain.SelectNodes("Fields/*");
        // Cleared first, so loading into an existing table replaces its columns rather than
        // appending.
        Fields.Clear();
        foreach (XmlNode childNode in xn)
        {
            // Element names map to the three column classes and must match the class names that
            // SaveToXml writes.
            ValidationFormTableTextbox field = childNode.Name switch
            {
                nameof(ValidationFormTableCheckbox) => new ValidationFormTableCheckbox(),
                nameof(ValidationFormTableCombobox) => new ValidationFormTableCombobox(),
                nameof(ValidationFormTableTextbox) => new ValidationFormTableTextbox(),
                _ => null
            };

            Fields.Add(field.LoadFromXml(childNode, optional));
        }

        return this;
    }
}
