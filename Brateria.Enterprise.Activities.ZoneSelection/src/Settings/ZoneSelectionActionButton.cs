/*
 * Holds one zone-selection action button's settings and round-trips them through XML: SaveToXml
 * writes Name, Text, Shortcut, Icon and Action as child elements, and LoadFromXml reads the same
 * element names back into this instance. IconPath turns the Icon name into a PNG file path inside
 * an icons folder beside the executing assembly.
 */
using Brateria.Enterprise.Common;
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
{
	[Serializable]
	public class ZoneSelectionActionButton
	{
		public ZoneSelectionActionButton()
		{
			// Gives every new button an icon, so IconPath returns a path until Icon is cleared or
			// set to whitespace.
			Icon = "execute";
		}

		public string Text { get; set; }
		public string TranslatedText { get; set; }
		public string Name { get; set; }
		public Shortcuts Shortcut { get; set; }
		public string Icon { get; set; }

		public string IconPath
		{
			get
			{
				if (string.IsNullOrWhiteSpace(Icon))
				{
					return null;
				}

				// For Icon "execute" this yields the assembly's folder, then icons, then
				// execute.png.
				return Path.Combine(GetIconsDirectory(), Icon + ".png");
			}
		}

		public ZoneSelectionButtonActions Action { get; set; }

		private string GetIconsDirectory()
		{
			var assemblyPath = Assembly.GetExecutingAssembly().Location;
			// Falls back to the application base directory when GetDirectoryName yields null for
			// the assembly location.
			var directory = Path.GetDirectoryName(assemblyPath) ?? AppContext.BaseDirectory;
			return Path.Combine(directory, "icons");
		}

		public XmlElement SaveToXml(XmlDocument xml)
		{
			// Names the element after the runtime type, so a subclass writes its own element name;
			// TranslatedText is not written.
			var xmlMain = xml.CreateElement(GetType().Name);

			var xmlNode = xml.CreateElement("Name");
			xmlNode.InnerText = Name;
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("Text");
			xmlNode.InnerText = Text;
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("Shortcut");
			// Enums are stored as their integer values, which LoadFromXml casts back.
			xmlNode.InnerText = ((int)Shortcut).ToString();
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("Icon");
			xmlNode.InnerText = Icon;
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("Action");
			xmlNode.InnerText = ((int)Action).ToString();
			xmlMain.AppendChild(xmlNode);

			return xmlMain;
		}

		public ZoneSelectionActionButton LoadFromXml(XmlNode xnMain, bool optional)
		{
			Name = SettingsLoader.LoadString(xnMain, "Name", optional);
			Text = SettingsLoader.LoadString(xnMain, "Text", optional);
			Shortcut = (Shortcuts)SettingsLoader.LoadInteger(xnMain, "Shortcut", optional);
			Icon = SettingsLoader.LoadString(xnMain, "Icon", optional);
			Action = (ZoneSelectionButtonActions)SettingsLoader.LoadInteger(xnMain, "Action", optional);

			return this;
		}
	}
}
