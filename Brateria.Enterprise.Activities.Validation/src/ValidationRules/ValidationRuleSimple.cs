/*
 * Validates a field alternative against simple length and character-set checks, each turned on by
 * its own flag. The checks run in a fixed order, and the message of the first one that fails is
 * returned. Every flag, limit and character set is saved as its own XML element and read back by
 * element name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public class ValidationRuleSimple : ValidationRuleBase
    {
        public override ValidationRuleTypes ValidationRuleType { get; } = ValidationRuleTypes.Simple;

        public bool CheckMinLength { get; set; }
        public bool CheckMaxLength { get; set; }
        public bool CheckAllowedChars { get; set; }
        public bool CheckUnallowedChars { get; set; }

        public Int32 MinLength { get; set; }
        public Int32 MaxLength { get; set; }
        public String AllowedChars { get; set; }
        public String UnallowedChars { get; set; }

        /// <summary>
        /// These limits matter only when CheckMinLength or CheckMaxLength is set, since the bool
        /// flags default to false.
        /// </summary>
        public ValidationRuleSimple()
        {
            this.MinLength = 1;
            this.MaxLength = 10;
        }

        public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField,
            IDocumentProcess docProcess, IProgress<ProgressMessage> progress, CancellationToken ct, Common.Settings.SettingsProfile validationSettings = null)
        {
            // A null or whitespace-only value passes only with AllowEmptyField and otherwise fails
            // at once. This means MinLength 0 never lets a blank value through.
            if (AllowEmptyField && string.IsNullOrWhiteSpace(currAlternative.Value))
            {
                return new ValidationRuleResult(true);
            }
            if (string.IsNullOrWhiteSpace(currAlternative.Value))
            {
                return new ValidationRuleResult(false, "Value cannot be empty");
            }

            // Length counts every character, spaces included. For example, MinLength 3 rejects
            // "ab". The checks run in the order minimum, maximum, allowed characters, then
            // disallowed characters.
            if (CheckMinLength && currAlternative.Value.Length < MinLength)
            {
                return new ValidationRuleResult(false, "Value must contain atleast " + MinLength.ToString() + " characters");
            }
            if (CheckMaxLength && currAlternative.Value.Length > MaxLength)
            {
                // Because blank values are handled above, any value that reaches this point with
                // MaxLength 0 is non-empty, which is why the message says it must be empty.
                if (MaxLength == 0)
                {
                    return new ValidationRuleResult(false, "Value must be empty");
                }
                else
                {
                    return new ValidationRuleResult(false, "Value cannot contain more then " + MaxLength.ToString() + " characters");
                }
            }

            // Every character must appear in AllowedChars, and the comparison is case-sensitive.
            // For example, with AllowedChars "0123456789", "12a4" fails at 'a'.
            if (CheckAllowedChars)
            {
                string value = currAlternative.Value;
                for (int i = 0; i < value.Length; i++)
                {
                    if (!AllowedChars.Contains(value[i]))
                    {
                        return new ValidationRuleResult(false, "Value can only contain characters: " + AllowedChars);
                    }
                }
            }

            // A single character that appears in UnallowedChars is enough to fail the value, and
            // this check is also case-sensitive.
            if (CheckUnallowedChars)
            {
                string value = currAlternative.Value;
                for (int i = 0; i < value.Length; i++)
                {
                    if (UnallowedChars.Contains(value[i]))
                    {
                        return new ValidationRuleResult(false, "Value cannot contain characters: " + UnallowedChars);
                    }
                }
            }

            return new ValidationRuleResult(true);
        }

        /// <summary>
        /// Each property gets its own child element under the base rule's node. The two character
        /// sets are written as raw inner text.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement node = base.SaveToXml(xml);

            XmlElement xmlDictNode = xml.CreateElement("CheckMinLength");
            xmlDictNode.InnerText = this.CheckMinLength.ToString();
            node.AppendChild(xmlDictNode);

            xmlDictNode = xml.CreateElement("CheckMaxLength");
            xmlDictNode.InnerText = this.CheckMaxLength.ToString();
            node.AppendChild(xmlDictNode);

            xmlDictNode = xml.CreateElement("CheckAllowedChars");
            xmlDictNode.InnerText = this.CheckAllowedChars.ToString();
            node.AppendChild(xmlDictNode);

            xmlDictNode = xml.CreateElement("CheckUnallowedChars");
            xmlDictNode.InnerText = this.CheckUnallowedChars.ToString();
            node.AppendChild(xmlDictNode);


            xmlDictNode = xml.CreateElement("MinLength");
            xmlDictNode.InnerText = this.MinLength.ToString();
            node.AppendChild(xmlDictNode);

            xmlDictNode = xml.CreateElement("MaxLength");
            xmlDictNode.InnerText = this.MaxLength.ToString();
            node.AppendChild(xmlDictNode);


            xmlDictNode = xml.CreateElement("UnallowedChars");
            xmlDictNode.InnerText = this.UnallowedChars;
            node.AppendChild(xmlDictNode);

            xmlDictNode = xml.CreateElement("AllowedChars");
            xmlDictNode.InnerText = this.AllowedChars;
            node.AppendChild(xmlDictNode);

            return node;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // Every setting is loaded by element name, and the same optional flag is passed to
            // each read.
            this.CheckMinLength = SettingsLoader.LoadBoolean(xnMain, "CheckMinLength", optional);
            this.CheckMaxLength = SettingsLoader.LoadBoolean(xnMain, "CheckMaxLength", optional);
            this.CheckAllowedChars = SettingsLoader.LoadBoolean(xnMain, "CheckAllowedChars", optional);
            this.CheckUnallowedChars = SettingsLoader.LoadBoolean(xnMain, "CheckUnallowedChars", optional);

            this.MinLength = SettingsLoader.LoadInteger(xnMain, "MinLength", optional);
            this.MaxLength = SettingsLoader.LoadInteger(xnMain, "MaxLength", optional);
            this.AllowedChars = SettingsLoader.LoadString(xnMain, "AllowedChars", optional);
            this.UnallowedChars = SettingsLoader.LoadString(xnMain, "UnallowedChars", optional);

            return this;
        }
    }
}
