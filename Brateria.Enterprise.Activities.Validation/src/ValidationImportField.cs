/*
 * Describes one field of an import form: its label, name, visibility, enabled state and value. The
 * field writes these five properties to an XML element named after its runtime type and reads them
 * back from the same child names. Booleans are stored as "True"/"False".
 */
using System;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings
{
    [Serializable]
    public class ValidationImportField
    {
        public string Label { get; set; }

        public string Name { get; set; }

        public bool IsVisible { get; set; }

        public bool IsEnabled { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// A subclass writes an element under its own type name, and null strings give empty
        /// elements.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnSettings = xml.CreateElement(GetType().Name);

            XmlElement xnField = xml.CreateElement("Name");
            xnField.InnerText = Name;
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("Label");
            xnField.InnerText = Label;
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("IsVisible");
            xnField.InnerText = IsVisible.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("IsEnabled");
            xnField.InnerText = IsEnabled.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("Value");
            xnField.InnerText = Value;
            xnSettings.AppendChild(xnField);

            return xnSettings;
        }

        /// <summary>
        /// Reads the child names that SaveToXml writes and returns this for chaining. The optional
        /// argument is passed straight to the settings loader for every value.
        /// </summary>
        public ValidationImportField LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            Name = Common.SettingsLoader.LoadString(xnMain, "Name", optional);
            Label = Common.SettingsLoader.LoadString(xnMain, "Label", optional);
            IsVisible = Common.SettingsLoader.LoadBoolean(xnMain, "IsVisible", optional);
            IsEnabled = Common.SettingsLoader.LoadBoolean(xnMain, "IsEnabled", optional);
            Value = Common.SettingsLoader.LoadString(xnMain, "Value", optional);

            return this;
        }
    }
}
