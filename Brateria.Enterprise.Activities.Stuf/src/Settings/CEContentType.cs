/*
 * Holds a named content type with an identifier and a list of field links, and reads or writes it
 * as a ContentType_<type> XML element inside a settings node. LoadFromXml and SaveToXml use the
 * same child names (Name, ContentTypeId, FieldLinks), so a saved element can be loaded again,
 * except for field links with an empty value, which saving drops.
 */
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Stuf.Settings;

[Serializable]
public class CEContentType : ICEContentType, IValidate
{
    private string _name;
    private string _id;

    /// <summary>
    /// Both constructors start with an empty FieldLinks list, so loading can append to it without a
    /// null check.
    /// </summary>
    public CEContentType(string name)
    {
        FieldLinks = [];
        _name = name;
    }

    public CEContentType()
    {
        FieldLinks = [];
    }

    public ICEContentType ContentType { get; set; }

    public string? ContentTypeId
    {
        get { return _id; }
        set
        {
            _id = value;
        }
    }

    public int Id { get; set; }

    public string? Name
    {
        get { return _name; }
        set
        {
            _name = value;
        }
    }

    public List<FieldLink> FieldLinks { get; set; }

    public ICEContentType LoadFromXml(XmlNode xnMain, bool optional, string type)
    {
        XmlNode? xnSetting = xnMain.SelectSingleNode("ContentType_" + type);

        // Loading stops here only when the element is missing and optional; the current values
        // then stay unchanged.
        if (xnSetting == null & optional)
        {
            return this;
        }

        Name = SettingsLoader.LoadString(xnSetting, "Name", optional)!;
        ContentTypeId = SettingsLoader.LoadString(xnSetting, "ContentTypeId", optional)!;

        // When optional, any exception while reading the links is ignored; otherwise it becomes a
        // LoadConfigFileException naming the type. Links are appended to the existing list, so
        // loading twice into one instance keeps both sets.
        try
        {
            var xn = xnSetting.SelectSingleNode("FieldLinks");
            if (xn != null)
            {
                foreach (XmlNode xn2 in xn.ChildNodes)

                    FieldLinks.Add(new FieldLink().LoadFromXml(xn2, optional));
            }
        }
        catch (Exception)
        {
            if (!optional)
            {
                throw new LoadConfigFileException("Error loading configuration. Field missing or invalid: " + type + " FieldLinks");
            }
        }

        return this;
    }

    public virtual XmlElement SaveToXml(XmlDocument xml, string type)
    {
        var el = xml.CreateElement("ContentType_" + type);

        var el2 = xml.CreateElement("Name");
        el2.InnerText = Name;
        el.AppendChild(el2);

        el2 = xml.CreateElement("ContentTypeId");
        el2.InnerText = ContentTypeId;
        el.AppendChild(el2);

        var el2FieldLinks = xml.CreateElement("FieldLinks");


        // Links whose Value is null or empty are not written, but the FieldLinks element itself is
        // always added, even with no children.
        foreach (FieldLink field in FieldLinks.Where(p => !string.IsNullOrEmpty(p.Value)))
        {
            el2FieldLinks.AppendChild(field.SaveToXml(xml));
        }

        el.AppendChild(el2FieldLinks);

        return el;
    }

    /// <summary>
    /// Always returns an empty list, so this type reports no validation results.
    /// </summary>
    public List<ValidateResult> Validate(List<Guid> ParentIds)
    {
        return [];
    }
}
