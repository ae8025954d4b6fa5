/*
 * Holds the match options for one selected column of a local database and converts them to and
 * from XML. LocalDatabase reads these options by position to decide which columns get normalized
 * search text and to build that text, and LocalDatabase.Validate gathers this type's checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Databases
{
    [Serializable]
    public class LocalDatabaseField : ILocalDatabaseField, IValidate
    {
        public LocalDatabaseField()
        {
            Substitutions = new List<KeyValuePair<string, string>>();
        }

        public string Name { get; set; }

        public bool IsFuzzySearch { get; set; }

        public bool IsIgnoreSpaces { get; set; }

        public bool IsIgnoreCase { get; set; }

        /// <summary>
        /// A getter-only list, created in the constructor and refilled in place by LoadFromXml.
        /// </summary>
        public List<KeyValuePair<string, string>> Substitutions { get; }

        /// <summary>
        /// Starts empty rather than null, because LocalDatabase loops over it by length.
        /// </summary>
        public string IgnoreChars { get; set; } = string.Empty;

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement("LocalDatabaseField");

            XmlElement xeNew = xml.CreateElement("Name");
            xeNew.InnerText = Name;
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("IsFuzzySearch");
            xeNew.InnerText = IsFuzzySearch.ToString();
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("IsIgnoreCase");
            xeNew.InnerText = IsIgnoreCase.ToString();
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("IsIgnoreSpaces");
            xeNew.InnerText = IsIgnoreSpaces.ToString();
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("IgnoreChars");
            xeNew.InnerText = IgnoreChars;
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("Substitutions");
            // Each pair is stored as key|value, and pairs are joined by "||". Two pairs give
            // "a|b||c|d", and no pairs give an empty string.
            xeNew.InnerText = string.Join("||",Substitutions.Select(p=>p.Key + "|" + p.Value));
            xnMain.AppendChild(xeNew);

            return xnMain;
        }

		public virtual ILocalDatabaseField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);

            IsFuzzySearch = SettingsLoader.LoadBoolean(xnMain, "IsFuzzySearch", optional);
            IsIgnoreCase = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreCase", optional);
            IsIgnoreSpaces = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreSpaces", optional);
            IgnoreChars = SettingsLoader.LoadString(xnMain, "IgnoreChars", optional);

            Substitutions.Clear();
            string[] subs = SettingsLoader.LoadString(xnMain, "Substitutions", optional).Split('|');
            // Example: "a|b||c|d" yields the pairs (a,b) and (c,d). An empty text yields a single
            // token, so i + 1 < 1 fails and no pairs are added.
            for (int i = 0; i + 1 < subs.Length; i += 3)
            {
                // Tokens come as key, value, then the empty token between the two bars of "||".
                Substitutions.Add(new KeyValuePair<string, string>(subs[i], subs[i + 1]));
            }
            
            return this;
        }

        /// <summary>
        /// Reports each substitution whose key is empty as an error.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> l = new List<ValidateResult>();
			foreach (var kv in Substitutions)
			{
				if (string.IsNullOrEmpty(kv.Key))
				{
					l.Add(new ValidateResult("Field '" + Name + "' has an invalid empty substitution search key", ValidateResult.Weights.Error));
				}
			}
			return l;
		}
    }
}
