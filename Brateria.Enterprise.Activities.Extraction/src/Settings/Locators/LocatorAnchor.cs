using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	/// <summary>
	/// Locator anchor settings
	/// </summary>
	[Serializable]
	public class LocatorAnchor : ILocatorAnchor
	{
		/// <summary>
		/// Initializes a new instance of the LocatorAnchor class with default settings.
		/// </summary>
		/// <remarks>By default, the anchor is enabled, uses the pattern ".+", has top-left anchor position,
		/// and a default distance and weight. These settings can be modified after construction to suit specific
		/// anchoring requirements.</remarks>
		public LocatorAnchor()
		{
			Enabled = true;
			SearchPattern = ".+";
			Weight = 100;
			AnchorPositions = new[] { Common.Interfaces.AnchorPositions.SE }.ToList();
			AnchorDistanceX = 10;
		}

		/// <summary>
		/// Get or set if anchor is enabled
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// Get or set the anchor pattern
		/// </summary>
		public string SearchPattern { get; set; }

		/// <summary>
		/// Get or set the anchor position (field above, below etc.)
		/// </summary>
		public List<AnchorPositions> AnchorPositions { get; set; }

		/// <summary>
		/// Get or set the maximum x distance
		/// </summary>
		public double AnchorDistanceX { get; set; }

		/// <summary>
		/// Get or set the maximum y distance
		/// </summary>
		public double AnchorDistanceY { get; set; }

		/// <summary>
		/// Get or set the distance logic
		/// </summary>
		public AnchorDistanceLogic AnchorDistanceLogic { get; set; }

		/// <summary>
		/// Get or set the anchor weight (higher weight = better)
		/// </summary>
		public int Weight { get; set; }

		/// <summary>
		/// Get or set the used dictionary id
		/// </summary>
		private Guid _dictionaryId;

		/// <summary>
		/// Get or set the used dictionary id
		/// </summary>
		public Guid DictionaryId
		{
			get => _dictionaryId;
			set
			{
				// Guid.Empty is ignored, so this setter cannot unlink a dictionary. Only setting
				// Dictionary to null clears it.
				if (!value.Equals(Guid.Empty))
				{
					_dictionaryId = value;
				}
			}
		}

		/// <summary>
		/// Get or set the used dictionary
		/// </summary>
		public IDatabaseDictionary Dictionary
		{
			get
			{
				if (_dictionaryId.Equals(Guid.Empty))
					return null;
				// A database that resolves but is not a Dictionary yields null, the same as no
				// link. A subscribed GetDatabase handler is used instead of DatabasesCollection.
				return (GetDatabase != null ? GetDatabase(_dictionaryId) : DatabasesCollection.GetItem(_dictionaryId)) as Dictionary;
			}
			set
			{
				if (value == null)
				{
					_dictionaryId = Guid.Empty;
				}
				else
				{
					_dictionaryId = value.Id;
				}
			}
		}

		/// <summary>
		/// Event handler for resolving databases
		/// </summary>
		public static event Func<Guid, IDatabase> GetDatabase;

		/// <summary>
		/// Save the locator anchor settings to XML
		/// </summary>
		/// <param name="xml"></param>
		/// <returns></returns>
		public virtual XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xnMain = xml.CreateElement("Anchor");

			XmlElement xeTemp = xml.CreateElement("Enabled");
			xeTemp.InnerText = Enabled.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("Weight");
			xeTemp.InnerText = Weight.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("AnchorDistanceX");
			xeTemp.InnerText = AnchorDistanceX.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("AnchorDistanceY");
			xeTemp.InnerText = AnchorDistanceY.ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("AnchorDistanceLogic");
			// This is stored as the enum's integer value and cast back on load, so renumbering the
			// enum changes what saved settings mean.
			xeTemp.InnerText = ((int)AnchorDistanceLogic).ToString();
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("AnchorPositions");
			// Positions are written as their integer values joined by ';', so values 1 and 3
			// become "1;3". LoadFromXml splits on the same separator.
			xeTemp.InnerText = string.Join(";", AnchorPositions.Select(p => ((int)p)));
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("SearchPattern");
			xeTemp.InnerText = SearchPattern;
			xnMain.AppendChild(xeTemp);

			xeTemp = xml.CreateElement("DictionaryId");
			xeTemp.InnerText = DictionaryId.ToString();
			xnMain.AppendChild(xeTemp);

			return xnMain;
		}

		/// <summary>
		/// Load the locator anchor settings from XML
		/// </summary>
		/// <param name="xnMain"></param>
		/// <param name="optional"></param>
		/// <returns></returns>
		public virtual ILocatorAnchor LoadFromXml(XmlNode xnMain, bool optional)
		{
			Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);
			Weight = SettingsLoader.LoadInteger(xnMain, "Weight", optional);
			AnchorDistanceX = SettingsLoader.LoadDouble(xnMain, "AnchorDistanceX", optional);
			AnchorDistanceY = SettingsLoader.LoadDouble(xnMain, "AnchorDistanceY", optional);
			AnchorDistanceLogic = (AnchorDistanceLogic)SettingsLoader.LoadInteger(xnMain, "AnchorDistanceLogic", optional);
			SearchPattern = SettingsLoader.LoadString(xnMain, "SearchPattern", optional);
			// An empty id in the XML keeps the current dictionary id, because the setter ignores
			// Guid.Empty.
			DictionaryId = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);

			// The list built by the constructor is reused, so it is cleared first. Otherwise
			// loaded positions would be added to the default TopLeft.
			AnchorPositions.Clear();
			// Empty entries are dropped, so an empty element yields an empty list. A non-numeric
			// entry makes int.Parse throw FormatException.
			foreach (var ap in SettingsLoader.LoadString(xnMain, "AnchorPositions", optional).Split(new[]{';'}, StringSplitOptions.RemoveEmptyEntries))
			{
				AnchorPositions.Add((AnchorPositions)int.Parse(ap));
			}
			return this;
		}

		/// <summary>
		/// Validate anchor settings
		/// </summary>
		/// <param name="parentIds"></param>
		/// <returns></returns>
		public List<ValidateResult> Validate(List<Guid> parentIds)
		{
			// check pattern
			var result = new List<ValidateResult>();
			if (string.IsNullOrEmpty(SearchPattern))
			{
				result.Add(new ValidateResult("Pattern cannot be empty"));
			}
			else
			{
				// Without a dictionary, '§' may not appear at all, since it is reserved for the
				// placeholder.
				if (Dictionary == null && SearchPattern.Count(p => p == '§') > 0)
				{
					result.Add(new ValidateResult("Invalid occurences of char '§'. This character is reserved as dictionary placeholder"));
				}
				// With a dictionary linked, the pattern must hold exactly two '§', the "§§"
				// placeholder. For example, "Total §§" passes and "Total" fails.
				if (Dictionary != null && SearchPattern.Count(p => p == '§') != 2)
				{
					result.Add(new ValidateResult("A dictionary is still linked to this pattern, please remove it"));
				}
				try
				{
					// "§§" is the dictionary placeholder and is not regex syntax. Replacing it
					// with literal text lets the rest of the pattern be parsed. Matching against
					// an empty string only forces the parse, and a malformed pattern throws
					// ArgumentException.
					Regex.Match("", SearchPattern.Replace("§§", "TT"), RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
				}
				catch (ArgumentException ex)
				{
					result.Add(new ValidateResult("Invalid pattern: " + ex.Message));
				}
			}

			return result;
		}

		/// <summary>
		/// checks referenced ids to dictionaries if same as specified db id
		/// </summary>
		/// <param name="id">database id</param>
		/// <returns>True if contains dictinoary id</returns>
		public virtual bool HasDatabaseId(Guid id)
        {
            // This is also true for Guid.Empty when no dictionary is linked.
            return DictionaryId.Equals(id);
        }

		/// <summary>
		/// replaces database id if same as
		/// </summary>
		/// <param name="oldId"></param>
		/// <param name="newId"></param>
		public virtual void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            if(DictionaryId.Equals(oldId))
            {
                DictionaryId = newId;
            }
        }

	}
}
