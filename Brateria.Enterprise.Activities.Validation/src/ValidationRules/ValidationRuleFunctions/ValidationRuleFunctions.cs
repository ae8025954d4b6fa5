/*
 * Checks IBANs and Belgian or Dutch social security numbers for one extracted value, and stores
 * each check's settings as XML. Each Validate reads currAlternative.Value and returns a
 * ValidationRuleResult. The SSN check also writes the digit-only value back into that alternative.
 * The country-based setup saves the selected countries as a semicolon-separated list of integers.
 * Each SaveToXml or LoadFromXml override calls its base first, so the FormatValue child comes
 * before Countries under the same FunctionTypeObject element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleFunctions
{
    /// <summary>
    /// These attributes let XmlSerializer read and write the listed derived types wherever a
    /// FunctionBase is declared.
    /// </summary>
    [XmlInclude(typeof(FunctionIban))]
    [XmlInclude(typeof(FunctionSsn))]
    [XmlInclude(typeof(FunctionVat))]
    [Serializable]
    public abstract class FunctionBase
    {
        #region Other Properties
        /// <summary>
        /// The selected function
        /// </summary>
        public ValidationRuleFunctionTypes FunctionType { get; set; }

        public bool FormatValue { get; set; }
        #endregion

        /// <summary>
        /// Run the function on a new value, assuming that the field has only this value
        /// </summary>
        public abstract IValidationRuleResult Validate(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, int processId, IProgress<ProgressMessage> progress, CancellationToken ct);

        #region ISettingsBase Members
        /// <summary>
        /// Save as XML
        /// </summary>
        /// <param name="xml">The XMLDocument object</param>
        /// <returns>XMLElement containing the FunctionTypeObject node.</returns>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // Overrides add their own child elements to this element rather than creating a new
            // one.
            var elFunctionTypeObject = xml.CreateElement("FunctionTypeObject");

            var elFormatValue = xml.CreateElement("FormatValue");
            // Written as bool text, "True" or "False".
            elFormatValue.InnerText = FormatValue.ToString();
            elFunctionTypeObject.AppendChild(elFormatValue);

            return elFunctionTypeObject;
        }

        /// <summary>
        /// Load function settings from XML
        /// </summary>
        /// <param name="xn">The XmlNode to load from</param>
        /// <param name="optional">Indicates if this node is optional</param>
        /// <returns>This instance</returns>
        public virtual FunctionBase LoadFromXml(XmlNode xn, bool optional)
        {
            FormatValue = SettingsLoader.LoadBoolean(xn, "FormatValue", optional);
            return this;
        }
        #endregion
    }

    /// <summary>
    /// Base validation function for country based functions
    /// </summary>
    [Serializable]
    public abstract class FunctionCountryBase : FunctionBase
    {
        /// <summary>
        /// Lazily filled backing field shared with overrides of SupportedCountries, which each put
        /// their own list into it on first read.
        /// </summary>
        protected List<Country> supportedCountries;

        public FunctionCountryBase()
        {
            // Derived constructors run after this one, so FunctionSsn replaces this with Ssn.
            FunctionType = ValidationRuleFunctionTypes.Iban;
            Countries = new List<Country>();
        }

        /// <summary>
        /// These are the selected countries. FunctionSsn.Validate tests this list, not
        /// SupportedCountries.
        /// </summary>
        public List<Country> Countries { get; set; }

        [XmlIgnore]
        public virtual List<Country> SupportedCountries
        {
            get
            {
                if (supportedCountries == null)
                {
                    // Created on first access, and the same instance is returned afterwards.
                    supportedCountries = new List<Country>() { Country.Belgium, Country.Netherlands, Country.Germany, Country.France };
                }
                return supportedCountries;
            }
        }

        #region ISettingsBase Members
        /// <summary>
        /// Save as XML
        /// </summary>
        /// <param name="xml">The XMLDocument object</param>
        /// <returns>XMLElement containing the FunctionTypeObject node.</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var elFunctionTypeObject = base.SaveToXml(xml);

            var elCountries = xml.CreateElement("Countries");
            // Each country is written as its integer value, so two countries with values 1 and 3
            // give "1;3".
            elCountries.InnerText = string.Join(";", Countries.Select(p => (int)p));
            elFunctionTypeObject.AppendChild(elCountries);

            return elFunctionTypeObject;
        }

        /// <summary>
        /// Load function settings from XML
        /// </summary>
        /// <param name="xn">The XmlNode to load from</param>
        /// <param name="optional">Indicates if this node is optional</param>
        /// <returns>This instance</returns>
        public override FunctionBase LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            // Cleared so that loading replaces earlier entries instead of adding to them.
            Countries.Clear();
            var countries = SettingsLoader.LoadString(xn, "Countries", optional);
            char[] splitSeparator = new char[] { ';' };
            // RemoveEmptyEntries makes an empty string yield no countries, and makes "1;;3" yield
            // two.
            string[] splCountries = countries.Split(splitSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var country in splCountries) {
                // Each entry is parsed as a long and cast to Country. Non-numeric text throws a
                // FormatException here.
                Countries.Add((Country)long.Parse(country));
            }
            return this;

        }
        #endregion
    }

    [Serializable]
    public class FunctionIban : FunctionBase
    {
        public FunctionIban()
        {
            FunctionType = ValidationRuleFunctionTypes.Iban;
        }

        /// <summary>
        /// Run the function on a new value, assuming that the field has only this value
        /// </summary>
        public override IValidationRuleResult Validate(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, int processId, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            // Empty or whitespace values fail before ToUpper is reached.
            if (string.IsNullOrWhiteSpace(currAlternative.Value)) return new ValidationRuleResult(false, "IBAN number is not valid");
            // Uppercasing lets lowercase letters pass the pattern and map to 10–35 below.
            string valueString = currAlternative.Value.ToUpper();
            // Only letters, digits and spaces are accepted; spaces are removed below.
            if (System.Text.RegularExpressions.Regex.IsMatch(valueString, "^[A-Z0-9 ]+\\z", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout)))
            {
                // do validation
                valueString = valueString.Replace(" ", string.Empty);
                // Substring(4) needs at least four characters. Requiring five leaves at least one
                // character to move ahead of the first four.
                if (valueString.Length < 5) return new ValidationRuleResult(false, "IBAN number is not valid");
                // Moves the first four characters to the end, as the IBAN mod-97 check requires,
                // for example "AB12CDEF" becomes "CDEFAB12".
                string tValue = valueString.Substring(4) + valueString.Substring(0, 4);
                // 'A' is 65, so subtracting 55 maps 'A' to 10 and 'Z' to 35.
                const int A = 55;
                StringBuilder sb = new StringBuilder();
                foreach (char c in tValue)
                {
                    int v;
                    if (char.IsLetter(c))
                    {
                        v = c - A;
                    }
                    else
                    {
                        v = int.Parse(c.ToString());
                    }
                    // A letter adds two digits to the string and a digit adds one, so the string
                    // can be far longer than any integer type holds.
                    sb.Append(v);
                }
                string checkSumString = sb.ToString();
                // The remainder is built one digit at a time, so it never needs the whole number
                // in one variable.
                int checksum = int.Parse(checkSumString.Substring(0, 1));
                for (int i = 1; i < checkSumString.Length; i++)
                {
                    int v = int.Parse(checkSumString.Substring(i, 1));
                    checksum *= 10;
                    checksum += v;
                    // The value stays below 97, so checksum * 10 + 9 is at most 969 and cannot
                    // overflow. For "1234" the steps are 1, 12, 123 % 97 = 26, and 264 % 97 = 70.
                    checksum %= 97;
                }
                // A valid IBAN leaves remainder 1.
                if (checksum == 1) return new ValidationRuleResult(true);
                else return new ValidationRuleResult(false, "IBAN number is not valid");
            }

            // Reached when the value holds anything besides letters, digits and spaces.
            return new ValidationRuleResult(false, "IBAN number is not valid");
        }
    }

    [Serializable]
    public class FunctionSsn : FunctionCountryBase
    {
        public FunctionSsn()
        {
            // Runs after the base constructor, so this FunctionType is the one that remains.
            FunctionType = ValidationRuleFunctionTypes.Ssn;
        }

        [XmlIgnore]
        public override List<Country> SupportedCountries
        {
            get
            {
                if (supportedCountries == null)
                {
                    // Only the two countries that Validate has checks for.
                    supportedCountries = new List<Country>() { Country.Belgium, Country.Netherlands };
                }
                return supportedCountries;
            }
        }


        /// <summary>
        /// Run the function on a new value, assuming that the field has only this value
        /// </summary>
        public override IValidationRuleResult Validate(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, int processId, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(currAlternative.Value)) return new ValidationRuleResult(false, "Social security number does not not match any of the selected country formats");
            string valueString = currAlternative.Value.ToUpper();

            // strip all non-digits from value first
            StringBuilder valueBuilder = new StringBuilder();
            string digits = "0123456789";
            foreach (char c in valueString)
            {
                if (digits.Contains(c)) valueBuilder.Append(c);
            }
            valueString = valueBuilder.ToString();
            // The alternative keeps the digit-only value even when every check below fails.
            currAlternative.Value = valueString;
            // Belgium is tried first, and the first passing check returns success. If Countries
            // holds neither country, the result is always a failure.
            if (Countries.Contains(Country.Belgium))
            {
                if (ValidateSsn_BE(valueString)) return new ValidationRuleResult(true);
            }
            if (Countries.Contains(Country.Netherlands))
            {
                if (ValidateSsn_NL(valueString)) return new ValidationRuleResult(true);
            }
            return new ValidationRuleResult(false, "Social security number does not not match any of the selected country formats");
        }

        /// <summary>
        /// Needs exactly 11 digits. In the check below, % binds tighter than -, so the last two
        /// digits must equal 97 minus the first nine digits modulo 97. If the first nine digits
        /// leave remainder 5, the last two must be 92. The second formula repeats this with "2"
        /// placed before the first nine digits. Any exception, including a regex timeout, yields
        /// false.
        /// </summary>
        private static bool ValidateSsn_BE(string ssn)
        {
            try {
                if (!System.Text.RegularExpressions.Regex.IsMatch(ssn, "^[0-9]{11}$", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout))) return false;
                // Nine digits are at most 999,999,999, which fits in an int.
                if (97 - int.Parse(ssn.Substring(0, 9)) % 97 == int.Parse(ssn.Substring(9, 2)))
                {
                    return true;
                }
                else {
                    // When the standard calculation fails, the alternative calculation is tried: "2"
                    // is prefixed to the first nine digits. That can exceed an int, so a long is used.
                    return (97 - long.Parse(("2" + ssn).Substring(0, 10)) % 97 == int.Parse(ssn.Substring(9, 2)));
                }
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Needs exactly 9 digits, weighted 9 down to 2 with the last digit weighted -1, and the
        /// sum must divide by 11. For "111222333" the sum is 24 + 30 + 15 - 3 = 66, and 66 % 11 is
        /// 0, so the value passes. A negative sum such as -9 gives a nonzero C# remainder and
        /// fails. Any exception, including a regex timeout, yields false.
        /// </summary>
        private static bool ValidateSsn_NL(string ssn)
        {
            try
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(ssn, "^[0-9]{9}$", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout))) return false;
                return ((9 * int.Parse(ssn.Substring(0, 1))) + (8 * int.Parse(ssn.Substring(1, 1))) + (7 * int.Parse(ssn.Substring(2, 1))) +
                        (6 * int.Parse(ssn.Substring(3, 1))) + (5 * int.Parse(ssn.Substring(4, 1))) + (4 * int.Parse(ssn.Substring(5, 1))) +
                        (3 * int.Parse(ssn.Substring(6, 1))) + (2 * int.Parse(ssn.Substring(7, 1))) + (-1 * int.Parse(ssn.Substring(8, 1)))) % 11 == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
