/*
 * Holds one name/value pair passed to an activity script and persists it as XML, writing the value
 * encrypted when Encrypt is set and decrypting it again on load.
 */
using System;
using System.Xml;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Scripting.Settings;

using Brateria.Enterprise.Common.ConfigurationMetadata;
using System.Collections.Generic;

[Serializable]
public class ActivityScriptProperty
{
    [ConfigurationHelpAttribute("Property name used by the activity script.")]
    public string Name { get; set; }

    [ConfigurationHelpAttribute("Property value supplied to the activity script. When Encrypt is enabled, the value is encrypted when the configuration is saved.")]
    public string? Value { get; set; }

    /// <summary>
    /// Display-facing view of Value: when Encrypt is true it returns a fixed mask and ignores
    /// writes, so the mask is never stored in place of the secret; for example, with Encrypt on,
    /// reading gives "********" and assigning "abc" leaves Value unchanged.
    /// </summary>
    public string? ValueGet
    {
        get => Encrypt ? "********" : Value;
        set
        {
            if (!Encrypt)
            {
                Value = value;
            }
        }
    }

    [ConfigurationHelpAttribute("Encrypts the property value in the configuration and treats it as a secret.")]
    public bool Encrypt { get; set; }

    public XmlElement SaveToXml(XmlDocument xml)
    {
        var xnMain = xml.CreateElement("ActivityScriptProperty");

        var xn = xml.CreateNode(XmlNodeType.Element, "Name", "");
        xn.InnerText = Name;
        xnMain.AppendChild(xn);

        if (Encrypt)
        {
            xn = xml.CreateNode(XmlNodeType.Element, "Value", "");
            var val = PasswordEncryptor.EncryptSettingsValue(Value);
            xn.InnerText = val;
            xnMain.AppendChild(xn);
        }
        else
        {
            xn = xml.CreateNode(XmlNodeType.Element, "Value", "");
            xn.InnerText = Value;
            xnMain.AppendChild(xn);
        }

        xn = xml.CreateNode(XmlNodeType.Element, "Encrypt", "");
        xn.InnerText = Encrypt.ToString();
        xnMain.AppendChild(xn);

        return xnMain;
    }

    public ActivityScriptProperty LoadFromXml(XmlNode xnMain, bool optional)
    {
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        Value = SettingsLoader.LoadString(xnMain, "Value", optional);
        Encrypt = SettingsLoader.LoadBoolean(xnMain, "Encrypt", optional);

        // Value is decrypted only after Encrypt has been read and only when it is non-empty, so a
        // blank encrypted value stays blank instead of being passed to the decryptor.
        Value = SettingsLoader.LoadString(xnMain, "Value", optional);
        if (!String.IsNullOrEmpty(Value) && Encrypt)
        {
            Value = PasswordEncryptor.DecryptSettingsValue(Value);
        }

        return this;
    }

    /// <summary>
    /// No checks are made, so the returned list is always empty.
    /// </summary>
    public List<ValidateResult> Validate()
    {
        var results = new List<ValidateResult>();

        return results;
    }
}
