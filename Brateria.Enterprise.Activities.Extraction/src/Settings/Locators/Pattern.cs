using System.Text.RegularExpressions;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class Pattern : IExtractionPattern
    {
        /// <summary>
        /// Guid.Empty here means that no dictionary is linked.
        /// </summary>
        private Guid _dictionaryId;

        public Pattern()
        {
            Substitutions = [];
        }

        public Pattern(bool initializeDefault) : this()
        {
            if (!initializeDefault) { return; }
            Enabled = true;
            SearchPattern = ".*";
            IgnoreCase = true;
            IgnoreSpaces = true;
        }

        /// <summary>
        /// Indicates whether this set of patterns is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Indicates the description of this set of patterns.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Indicates whether case insensitive is enabled.
        /// </summary>
        public bool IgnoreCase { get; set; }

        /// <summary>
        /// Indicates whether whitespaces must be ignored.
        /// </summary>
        public bool IgnoreSpaces { get; set; }

        /// <summary>
        /// Indicates whether the searchpattern is a fixedtext pattern.
        /// </summary>
        public bool IsFixedText { get; set; }

        /// <summary>
        /// This pattern has to be a whole word (symbols e.g. [ $ can still be in pattern
        /// </summary>
        public bool WholeWord { get; set; }

        /// <summary>
        /// Indicates whether the Fuzzy Search Algorithm is enabled
        /// </summary>
        public bool IsFuzzySearch { get; set; }

        /// <summary>
        /// Indicates the pattern to be used for searching.
        /// Default value = ".*" (equals everything).
        /// </summary>
        public string SearchPattern { get; set; } = "";

        /// <summary>
        /// Default value = "" (empty string, no ignores defined).
        /// </summary>
        public string IgnoreChars { get; set; } = "";

        /// <summary>
        /// Substitutions will instruct the algorithm to replace a word with another word before trying to find a match.
        /// Ie. "MAUN" needs to be replaced by "HRND", this will result in a match being found instead of no match found.
        /// Supports multiple substitutions.
        /// </summary>
        public List<KeyValuePair<string, string>> Substitutions { get; set; }

        /// <summary>
        /// The (constant) weight of this dictionary item
        /// </summary>
        public int Weight { get; set; }

        /// <summary>
        /// Indicates the dictionary that must be used to find all words to be searched.
        /// Default value = Guid.Empty (No dictionary linked).
        /// </summary>
        public Guid DictionaryId
        {
            get { return _dictionaryId; }
            // Assigning Guid.Empty is ignored and keeps the current link. Unlinking goes through
            // Dictionary = null.
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    _dictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Occurs when the dictionary is requested for.
        /// </summary>
        public static event Func<Guid, BaseDataset?>? GetDictionarySettings;

        /// <summary>
        /// Returns the dictionary object related to this pattern.
        /// </summary>
        public Dictionary? Dictionary
        {
            get
            {
                if (_dictionaryId.Equals(Guid.Empty)) { return null; }

                // Looked up through the event on every read. The result is null when no handler is
                // attached or the returned dataset is not a Dictionary.
                return GetDictionarySettings?.Invoke(_dictionaryId) as Dictionary;
            }
            set
            {
                if (value == null) { _dictionaryId = Guid.Empty; return; }

                _dictionaryId = value.Id;
            }
        }

        /// <summary>
        /// Optional anchor reference.
        /// </summary>
        public LocatorAnchor Anchor { get; set; } = null!;

        /// <summary>SaveToXml, converts this class to xml representation</summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            var xmlResult = xml.CreateElement("Pattern");

            var xeAdd = xml.CreateElement("Description");
            xeAdd.InnerText = Description;
            xmlResult.AppendChild(xeAdd);
            
            xeAdd = xml.CreateElement("Enabled");
            xeAdd.InnerText = Enabled.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("IgnoreCase");
            xeAdd.InnerText = IgnoreCase.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("IgnoreSpaces");
            xeAdd.InnerText = IgnoreSpaces.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("IsFixedText");
            xeAdd.InnerText = IsFixedText.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("WholeWord");
            xeAdd.InnerText = WholeWord.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("IgnoreChars");
            xeAdd.InnerText = IgnoreChars;
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("SearchPattern");
            xeAdd.InnerText = SearchPattern;
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("IsFuzzySearch");
            xeAdd.InnerText = IsFuzzySearch.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("DictionaryId");
            xeAdd.InnerText = DictionaryId.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("Weight");
            xeAdd.InnerText = Weight.ToString();
            xmlResult.AppendChild(xeAdd);

            xeAdd = xml.CreateElement("Substitutions");
            // Pairs are joined with "||" and key and value with "|". For example, {A→B, C→D}
            // becomes "A|B||C|D".
            xeAdd.InnerText = string.Join("||", Substitutions.Select(p => $"{p.Key}|{p.Value}"));
            xmlResult.AppendChild(xeAdd);
            
            return xmlResult;
        }

        /// <summary>LoadFromXml, converts an XmlElement to this class</summary>
        public virtual IExtractionPattern LoadFromXml(XmlNode xnMain, bool optional)
        {
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);

            Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);
            IgnoreCase = SettingsLoader.LoadBoolean(xnMain, "IgnoreCase", optional);
            IgnoreSpaces = SettingsLoader.LoadBoolean(xnMain, "IgnoreSpaces", optional);
            IgnoreChars = SettingsLoader.LoadString(xnMain, "IgnoreChars", optional);
            IsFixedText = SettingsLoader.LoadBoolean(xnMain, "IsFixedText", optional);
            WholeWord = SettingsLoader.LoadBoolean(xnMain, "WholeWord", optional);
            IsFuzzySearch = SettingsLoader.LoadBoolean(xnMain, "IsFuzzySearch", optional);
            SearchPattern = SettingsLoader.LoadString(xnMain, "SearchPattern", optional);

            // Clear first so that repeated loads do not add the stored pairs twice.
            Substitutions.Clear();
            var substitutions = SettingsLoader.LoadString(xnMain, "Substitutions", optional);

            // Pairs are stored as "key|value" joined with "||", so splitting on '|' gives key,
            // value and an empty separator in turn. An empty key or value is read as "".
            var multi = substitutions.Split('|');

            for (var i = 0; substitutions.Length > 0 && i + 1 < multi.Length; i += 3)
            {
                Substitutions.Add(new KeyValuePair<string, string>(multi[i], multi[i + 1]));
            }

            // Goes through the DictionaryId setter, so a stored Guid.Empty leaves any current link
            // in place.
            DictionaryId = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);
            Weight = SettingsLoader.LoadInteger(xnMain, "Weight", optional);
            return this;
        }

        public void Migrate(ConfigMigration migration)
        {
        }

        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> result = [];
            if (string.IsNullOrEmpty(SearchPattern))
            {
                result.Add(new ValidateResult("Pattern cannot be empty"));
            }
            else
            {
                // Without a linked dictionary, '§' is reserved as the dictionary placeholder and
                // may not appear.
                if (Dictionary == null) 
                {
                    if (SearchPattern.Count(p => p == '§') > 0)
                    {
                        result.Add(new ValidateResult("Invalid occurences of char '§'. This character is reserved as dictionary placeholder"));
                    }
                }

                try
                {
                    // "§§" is swapped for literal text so that a placeholder pattern still parses
                    // as a regex. Matching against "" only forces parsing, and an invalid pattern
                    // throws ArgumentException.
                    Regex.Match("", SearchPattern.Replace("§§", "TT"), RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
                }
                catch (ArgumentException ex)
                {
                    result.Add(new ValidateResult("Invalid pattern: " + ex.Message));
                }
            }

            if (Dictionary != null)
            {
                // A linked dictionary needs exactly two '§', which is the single "§§" placeholder.
                if (SearchPattern.Count(p => p == '§') != 2)
                {
                    result.Add(new ValidateResult("A dictionary is still linked to this pattern, please remove it"));
                }
            }

            // Only checked when the pattern has none of '[', '{', '+' or '*'. ',' and '-' are not
            // reported even when they are ignored.
            if (!string.IsNullOrEmpty(IgnoreChars) && !SearchPattern.Contains('[') && !SearchPattern.Contains('{') && !SearchPattern.Contains('+') && !SearchPattern.Contains('*'))
            {
                foreach (var c in IgnoreChars)
                {
                    if (!c.Equals(',') && !c.Equals('-'))
                    {
                        if (SearchPattern.Contains(c))
                        {
                            result.Add(
                                new ValidateResult(
                                    $"Search format '{SearchPattern}' contains ignored character: {c}",
                                    ValidateResult.Weights.Warning));
                        }
                    }
                }
            }

            if (IgnoreSpaces)
            {
                if (SearchPattern.Contains(" "))
                {
                    result.Add(new ValidateResult($"Search format '{SearchPattern}' contains spaces while spaces are ignored"));
                }
            }

            // Mismatched ignore settings between the pattern and its dictionary are reported as
            // never matching.
            if (Dictionary != null && !string.IsNullOrEmpty(SearchPattern))
            {
                if (!string.IsNullOrWhiteSpace(Dictionary.IgnoreChars) || !string.IsNullOrWhiteSpace(IgnoreChars))
                {
                    // Also reports a null on one side with "" on the other as a mismatch.
                    if (Dictionary.IgnoreChars != IgnoreChars && (Dictionary.IgnoreChars?.Equals(IgnoreChars) != true))
                    {
                        result.Add(
                            new ValidateResult(
                                $"Search format '{SearchPattern}' does not match its dictionary ignored chars: {Dictionary.IgnoreChars} and can never be matched",
                                ValidateResult.Weights.None));
                    }
                }

                if (Dictionary.IsIgnoreCase != IgnoreCase)
                {
                    result.Add(
                        new ValidateResult(
                            $"Search format '{SearchPattern}' does not match its dictionary ignore case and can never be matched",
                            ValidateResult.Weights.None));
                }

                if (Dictionary.IsIgnoreSpaces != IgnoreSpaces)
                {
                    result.Add(
                        new ValidateResult(
                            $"Search format '{SearchPattern}' does not match its dictionary ignore spaces and can never be matched",
                            ValidateResult.Weights.None));
                }
            }

            foreach (var substitution in Substitutions)
            {
                // An empty key has no text to replace, so it is reported.
                if (string.IsNullOrEmpty(substitution.Key))
                {
                    result.Add(
                        new ValidateResult(
                            $"Search format '{SearchPattern}' has an invalid empty substitution search key",
                            ValidateResult.Weights.None));
                }
            }

            return result;
        }

        public void StoreItems()
        {
        }

        public void UnStoreItems()
        {
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <inheritdoc />
        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            return [];
        }

        /// <inheritdoc />
        public bool HasComponentId(Guid id)
        {
            // Only the linked dictionary counts as a component of this pattern.
            return DictionaryId.Equals(id);
        }

        /// <inheritdoc />
        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Goes through the setter, so a newId of Guid.Empty keeps the old link.
            if (DictionaryId.Equals(oldId)) DictionaryId = newId;
        }
    }
}
