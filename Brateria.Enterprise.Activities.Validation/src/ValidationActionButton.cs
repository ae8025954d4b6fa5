/*
 * Describes one configurable action button: its label, shortcut, icon and the action it triggers.
 * The button saves itself as an XML element and loads back from one. IconPath turns the icon name
 * into a PNG path inside an "icons" folder next to the running assembly.
 */
using System;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings
{
    [Serializable]
    public class ValidationActionButton
    {
        public ValidationActionButton()
        {
            // The default icon means IconPath gives a real path unless a caller clears Icon.
            Icon = "execute";
        }

        public string Text { get; set; }

        public string TranslatedText { get; set; }

        public string Name { get; set; }

        public Common.Shortcuts Shortcut { get; set; }

        public string Icon { get; set; }

        /// <summary>
        /// Gives null for a null or whitespace Icon. Otherwise it joins the icons directory with
        /// Icon plus ".png", so Icon "execute" becomes "&lt;assembly dir&gt;/icons/execute.png".
        /// The path is rebuilt on every read and the file's existence is not checked.
        /// </summary>
        public string IconPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Icon))
                    return null;
                else
                {
                    return System.IO.Path.Combine(GetIconsDirectory(), Icon + ".png");
                }
            }
        }

        public ValidationButtonActions Action { get; set; }

        /// <summary>
        /// The root element takes the runtime type name, so a subclass writes a differently named
        /// element. Enums are written as their integer values. TranslatedText is not persisted.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnSettings = xml.CreateElement(GetType().Name);

            XmlElement xnField = xml.CreateElement("Name");
            xnField.InnerText = Name;
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("Text");
            xnField.InnerText = Text;
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("Shortcut");
            xnField.InnerText = ((int)Shortcut).ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("Icon");
            xnField.InnerText = Icon;
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("Action");
            xnField.InnerText = ((int)Action).ToString();
            xnSettings.AppendChild(xnField);

            return xnSettings;
        }

        /// <summary>
        /// Reads the same child names that SaveToXml writes and casts the integers back to the
        /// enums. TranslatedText is left untouched. The method returns this so calls can be
        /// chained.
        /// </summary>
        public ValidationActionButton LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            Name = Common.SettingsLoader.LoadString(xnMain, "Name", optional);
            Text = Common.SettingsLoader.LoadString(xnMain, "Text", optional);
            Shortcut = (Common.Shortcuts)Common.SettingsLoader.LoadInteger(xnMain, "Shortcut", optional);
            Icon = Common.SettingsLoader.LoadString(xnMain, "Icon", optional);
            Action = (ValidationButtonActions)Common.SettingsLoader.LoadInteger(xnMain, "Action", optional);

            return this;
        }

        private string GetIconsDirectory()
        {
            // The assembly location goes through UriBuilder and UnescapeDataString before the
            // directory part is taken. Escaped characters in the path end up as plain characters.
            var codeBase = System.Reflection.Assembly.GetExecutingAssembly().Location;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            string execDirectory = System.IO.Path.GetDirectoryName(path);

            return System.IO.Path.Combine(execDirectory, "icons");
        }
    }
}
