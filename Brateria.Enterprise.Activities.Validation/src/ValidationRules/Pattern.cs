/*
 * Holds one regex search pattern, its matching options and an optional link to a dictionary
 * dataset, saves those settings to an XML element and reads them back, and checks the pattern
 * before use. The dictionary is kept only as its Guid. The Dictionary property looks it up again
 * on each read, through the static GetDatabase event when a handler is attached and through
 * DatabasesCollection otherwise. Validate depends on that lookup: the '§' character is reserved as
 * a dictionary placeholder, and a pattern linked to a dictionary must contain exactly two of them.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common;
using System;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public class Pattern : IMigrate
    {
        /// <summary>
        /// IgnoreChars starts as an empty string rather than null.
        /// </summary>
        public Pattern()
        { IgnoreChars = ""; }

        /// <summary>
        /// Passing true enables the pattern and sets ".*", which matches anything and passes
        /// Validate. Passing false leaves SearchPattern null, so Validate reports it as empty.
        /// </summary>
        public Pattern(bool initizalizeDefault) : this()
        {
            if (initizalizeDefault)
            {
                Enabled = true;
                SearchPattern = ".*";
            }
        }

        public bool Enabled { get; set; }

        public string Description { get; set; }

        public string SearchPattern { get; set; }

        public bool IgnoreCase { get; set; }

        public bool IgnoreSpaces { get; set; }

        public string IgnoreChars { get; set; }

        /// <summary>
        /// The event is static, so one handler serves every Pattern. With several handlers
        /// attached, Invoke returns the result of the last one.
        /// </summary>
        public static event Func<System.Guid, BaseDataset> GetDatabase;
        private Guid _dictionaryId;

        public Guid DictionaryId
        {
            get => _dictionaryId;
            // Guid.Empty is ignored, so this setter cannot clear the link. LoadFromXml reading an
            // empty id keeps the previous value. Only assigning null to Dictionary resets it.
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    _dictionaryId = value;
                }
            }
        }

        /// <summary>
        /// The dataset is looked up again on every read. The "as" cast turns a dataset that is not
        /// a Dictionary into null, which Validate then treats as no dictionary.
        /// </summary>
        public Dictionary Dictionary
        {
            get
            {
                if (_dictionaryId.Equals(Guid.Empty))
                {
                    return null;
                }
                return GetDatabase != null ? GetDatabase.Invoke(_dictionaryId) as Dictionary : DatabasesCollection.GetItem(_dictionaryId) as Dictionary;
            }
            set
            {
                if (value is null)
                {
                    _dictionaryId = Guid.Empty;
                    return;
                }
                _dictionaryId = value.Id;
            }
        }

        /// <summary>
        /// Booleans are written through ToString as "True" or "False", and the Guid in its default
        /// hyphenated form. LoadFromXml reads them back under the same element names.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement("Pattern");

            XmlElement xnTemp = xml.CreateElement("Description");
            xnTemp.InnerText = Description;
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("Enabled");
            xnTemp.InnerText = Enabled.ToString();
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("IgnoreCase");
            xnTemp.InnerText = IgnoreCase.ToString();
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("IgnoreSpaces");
            xnTemp.InnerText = IgnoreSpaces.ToString();
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("IgnoreChars");
            xnTemp.InnerText = IgnoreChars;
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("SearchPattern");
            xnTemp.InnerText = SearchPattern;
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("DictionaryId");
            xnTemp.InnerText = DictionaryId.ToString();
            xnMain.AppendChild(xnTemp);

            return xnMain;
        }

        /// <summary>
        /// Returns this, so a call can be chained onto construction. DictionaryId goes through its
        /// setter, which keeps its Guid.Empty rule.
        /// </summary>
        public virtual Pattern LoadFromXml(XmlNode xnMain, bool optional)
        {
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);
            IgnoreCase = SettingsLoader.LoadBoolean(xnMain, "IgnoreCase", optional);
            IgnoreSpaces = SettingsLoader.LoadBoolean(xnMain, "IgnoreSpaces", optional);
            IgnoreChars = SettingsLoader.LoadString(xnMain, "IgnoreChars", optional);
            SearchPattern = SettingsLoader.LoadString(xnMain, "SearchPattern", optional);
            DictionaryId = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);
            return this;
        }

        public virtual void Migrate(ConfigMigration migration)
        {
        }

        /// <summary>
        /// Gathers every problem it finds into the list instead of stopping at the first one.
        /// </summary>
        public System.Collections.Generic.List<ValidateResult> Validate()
        {
            var results = new System.Collections.Generic.List<ValidateResult>();

            if (string.IsNullOrEmpty(SearchPattern))
            {
                results.Add(new ValidateResult("Pattern cannot be empty"));
            }
            else
            {

                // Example: with no dictionary, "a§b" is rejected. With a dictionary, "a§§b"
                // passes, while "ab" or "§a§b§" fail the count of two.
                if ((Dictionary is null) && SearchPattern.Count(p => p == '§') > 0)
                {
                    results.Add(new ValidateResult("Invalid occurences of char '§'. This character is reserved as dictionary placeholder"));
                }
                if ((!(Dictionary is null)) && SearchPattern.Count(p => p == '§') != 2)
                {
                    results.Add(new ValidateResult("A dictionary is still linked to this pattern, please remove it"));
                }

                try
                {
                    // The regex is built by matching an empty string, so a malformed pattern
                    // throws ArgumentException. Only an adjacent "§§" is replaced by plain text:
                    // "a§§(b" becomes "aTT(b" and fails on the unclosed parenthesis. Two '§' that
                    // are not next to each other stay in the pattern as literal characters. The
                    // timeout is Global.RegexTimeout in milliseconds.
                    System.Text.RegularExpressions.Regex.Match("", SearchPattern.Replace("§§", "TT"), System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
                }
                catch (ArgumentException ex)
                {
                    results.Add(new ValidateResult("Invalid pattern: " + ex.Message));
                }
            }
            return results;
        }
    }
}
