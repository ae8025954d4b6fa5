/*
 * Validates a field alternative against a list of patterns and passes when the whole value matches
 * any one of them. Before each match, the value can have spaces and listed characters removed,
 * depending on that pattern's settings. Patterns are saved as children of a Patterns element and
 * are rebuilt from those children on load. Settings validation and dictionary-id lookup or
 * replacement iterate over the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public class ValidationRuleRegex : ValidationRuleBase
    {
        public List<Pattern> Patterns { get; set; }

        public ValidationRuleRegex()
        {
            Patterns = new List<Pattern>();
        }

        /// <summary>
        /// When initizalizeDefault is true, the rule starts with one default pattern and a generic
        /// error message.
        /// </summary>
        public ValidationRuleRegex(bool initizalizeDefault) : this()
        {
            if (initizalizeDefault)
            {
                Patterns.Add(new Pattern(true));
                this.ErrDescription = "Field does not match any of the given formats";
            }
        }

        public override ValidationRuleTypes ValidationRuleType { get; } = ValidationRuleTypes.Regex;

        public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField,
            IDocumentProcess docProcess, IProgress<ProgressMessage> progress, CancellationToken ct, Common.Settings.SettingsProfile validationSettings = null)
        {
            // A null or whitespace-only value passes when AllowEmptyField is set. Otherwise it is
            // reduced to "", so "   " becomes "" and passes only if some pattern matches an empty
            // string.
            if (string.IsNullOrWhiteSpace(currAlternative.Value))
            {
                if (this.AllowEmptyField)
                {
                    return new ValidationRuleResult(true);
                }
                currAlternative.Value = "";
            }

            bool hasMatch = false;

            foreach (Pattern pattern in Patterns)
            {
                // Each pattern starts again from the original value, so one pattern's ignore
                // settings never affect the next.
                string value = currAlternative.Value;

                if (pattern.IgnoreSpaces)
                {
                    value = value.Replace(" ", "");
                }
                string ignoreChars = pattern.IgnoreChars;
                foreach (char ch in ignoreChars)
                {
                    // With IgnoreCase on, each ignored character is lowercased before it is
                    // removed. So with IgnoreChars "X", only "x" is stripped from the value.
                    value = value.Replace(pattern.IgnoreCase ? ch.ToString().ToLower() : ch.ToString(), "");
                }

                // Wrapping the pattern in \A(?:…)\z forces a match of the entire value, and the
                // group keeps alternations inside the anchors. For example, "ab|cd" matches "cd"
                // but not "cde". The timeout comes from Global.RegexTimeout, and exceeding it
                // throws RegexMatchTimeoutException.
                if (Regex.IsMatch(value, @"\A(?:" + pattern.SearchPattern + @")\z", pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout)))
                {
                    hasMatch = true;
                    // The first matching pattern is enough; later patterns are not tried.
                    break;
                }
            }

            if (hasMatch)
            {
                return new ValidationRuleResult(true);
            }
            else
            {
                // When no pattern matches, including when Patterns is empty, the rule fails with
                // its configured ErrDescription.
                return new ValidationRuleResult(false, ErrDescription);
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement node = base.SaveToXml(xml);

            XmlNode patterns = xml.CreateElement("Patterns");
            node.AppendChild(patterns);

            foreach (Pattern pattern in this.Patterns)
            {
                patterns.AppendChild((pattern.SaveToXml(xml)));
            }

            return node;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // Loading replaces the whole list, so patterns that were set before loading are
            // discarded.
            Patterns = new List<Pattern>();
            var patternNodes = xnMain.SelectNodes("Patterns/Pattern");
            foreach (XmlNode pattern in patternNodes)
            {
                Patterns.Add(new Pattern().LoadFromXml(pattern, optional));
            }

            return this;
        }

        /// <summary>
        /// Only errors reported by the individual patterns are collected here.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> errors = new List<ValidateResult>();

            foreach (Pattern pattern in this.Patterns)
            {
                errors.AddRange(pattern.Validate());
            }
            return errors;
        }

        public override bool HasComponentId(Guid id)
        {
            // The rule is true when any pattern refers to the given dictionary id.
            return this.Patterns.Any(p => p.DictionaryId.Equals(id));
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Every pattern with the old dictionary id is updated, not just the first. This
            // changes properties only, not the list, so the enumeration stays valid.
            foreach (var p in this.Patterns.Where(p => p.DictionaryId.Equals(oldId)))
            {
                p.DictionaryId = newId;
            }
        }
    }
}
