/*
 * Holds the configuration of an invoice validation rule and the helpers that check invoice
 * amounts. The rule has a fixed set of named rule fields, a tolerance, a set of flags, and Guid
 * references to an amount formatter, an amounts locator, a tax-rate database and a currency
 * dictionary. Each reference is resolved on every read, first through a static event hook and
 * otherwise through the shared collections. Settings round-trip through XML, and the rule reports
 * missing components and can swap component ids. Private helpers map validation fields to
 * extraction results, normalise and parse amounts, load a country's tax rates and test net/tax
 * pairs against them.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    /// <summary>
    /// Validation rule for invoices
    /// </summary>
    [Serializable]
    public class ValidationRuleInvoice : ValidationRuleBase, IValidationRuleLookup
    {
        /// <summary>
        /// Lookup hooks used by the component getters below in place of the static collections when
        /// a handler is attached. As with any Func-typed event, several handlers all run and the
        /// getter receives the last handler's return value.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;


        #region Constructor

        public ValidationRuleInvoice()
        {
            // Rule fields are identified by these fixed Guids. GetFieldResult and GetMappedField
            // match a ValidationField's ValidationRuleFieldId or ValidationRuleFieldId2 against
            // them, so changing a Guid breaks every mapping that refers to it.
            Fields = [
                new ValidationRuleInvoiceField(){ Id = new Guid("6D7F0777-05F3-478E-A2A8-D2194EE947FC"), Name = "Currency" },
                new ValidationRuleInvoiceField(){ Id = new Guid("BB589B74-14FF-4D6E-97F3-1D43FAE4E481"), Name = "NetAmount0" },
                new ValidationRuleInvoiceField(){ Id = new Guid("2BD26F8B-46A4-41E0-B8BE-AF21A23E2474"), Name = "NetAmount1" },
                new ValidationRuleInvoiceField(){ Id = new Guid("6C56F1E5-6C5C-4C8C-90BB-5D0CFF23216D"), Name = "NetAmount2" },
                new ValidationRuleInvoiceField(){ Id = new Guid("FD37739D-DD79-47EA-8034-1E45F5040F75"), Name = "NetAmount3" },
                new ValidationRuleInvoiceField(){ Id = new Guid("1FAD0504-4E3C-450F-9ADA-9BFA9F353693"), Name = "NetAmount4" },
                new ValidationRuleInvoiceField(){ Id = new Guid("272C477C-55A2-4737-9FB9-96EB007355B8"), Name = "TaxAmount1" },
                new ValidationRuleInvoiceField(){ Id = new Guid("7D3C0738-231B-41B8-B36A-931F304E328F"), Name = "TaxAmount2" },
                new ValidationRuleInvoiceField(){ Id = new Guid("76F00AE2-79AC-4122-B7A9-FC19D850A8C6"), Name = "TaxAmount3" },
                new ValidationRuleInvoiceField(){ Id = new Guid("5D6396F7-F933-4DF0-B036-369B0443BDD1"), Name = "TaxAmount4" },
                new ValidationRuleInvoiceField(){ Id = new Guid("60405AC9-B628-4A51-BDE8-C16BF098B65C"), Name = "TaxRate1" },
                new ValidationRuleInvoiceField(){ Id = new Guid("BB61548F-61D0-495C-85A4-4FC45EA8C5AD"), Name = "TaxRate2" },
                new ValidationRuleInvoiceField(){ Id = new Guid("61879D6C-16FE-47AA-8DE9-4EFBF0548330"), Name = "TaxRate3" },
                new ValidationRuleInvoiceField(){ Id = new Guid("F1C3116D-0286-4AD8-9452-5402A5946220"), Name = "TaxRate4" },
                new ValidationRuleInvoiceField(){ Id = new Guid("C434D2F5-9D01-4CC1-BC2B-849C35A68815"), Name = "SubTotal" },
                new ValidationRuleInvoiceField(){ Id = new Guid("D4EAB8BA-1820-4FD2-926A-F525BE993A13"), Name = "TaxTotal" },
                new ValidationRuleInvoiceField(){ Id = new Guid("86CE792A-E739-40F4-A0D0-D4911971EA1A"), Name = "Total" },
                new ValidationRuleInvoiceField(){ Id = new Guid("0FBAB75F-011F-4178-A5AE-82F860C09C29"), Name = "Cost1" },
                new ValidationRuleInvoiceField(){ Id = new Guid("9F3F3403-D516-4817-AED5-F54756371716"), Name = "Cost2" },
                new ValidationRuleInvoiceField(){ Id = new Guid("9899783E-1146-41B0-AB45-45A02DBC11FB"), Name = "Discount" },
                new ValidationRuleInvoiceField(){ Id = new Guid("583C85A2-3E9E-4EA1-954A-7919098BE6CC"), Name = "InvoiceNumber" },
                new ValidationRuleInvoiceField(){ Id = new Guid("C279214E-A6F9-4572-9BA8-E8012FCF5247"), Name = "InvoiceDate" },
            ];
        }

        #endregion

        #region Constants / Fields

        /// <summary>
        /// Guid.Empty means no formatter; FormatterId accepts any value here, including Guid.Empty.
        /// </summary>
        private Guid _formatterId = Guid.Empty;

        /// <summary>
        /// Unlike _formatterId, this id cannot be cleared through LocatorAmountsId, whose setter
        /// ignores Guid.Empty; only assigning null to LocatorAmounts resets it.
        /// </summary>
        protected Guid locatorAmountsId = Guid.Empty;

        /// <summary>
        /// Both database ids follow the same rule: their Guid setters skip Guid.Empty, and only the
        /// object setters clear them by taking null.
        /// </summary>
        private Guid _taxRatesDatabaseId = Guid.Empty;
        private Guid _currencyDatabaseId = Guid.Empty;

        #endregion


        #region Properties

        /// <summary>
        /// Fixed for this class, so callers can branch on the rule type without type checks.
        /// </summary>
        public override ValidationRuleTypes ValidationRuleType
        { 
            get { return ValidationRuleTypes.Invoice; } 
        }

        /// <summary>
        /// Allowed tolerance between calculated value and value found on document.
        /// </summary>
        public decimal Tolerance { get; set; } = 0.01m;

        /// <summary>
        /// Name of field containing country code.
        /// </summary>
        public string FieldCountry { get; set; }

        /// <summary>
        /// Name of field override.
        /// </summary>
        public string FieldOverride { get; set; }

        /// <summary>
        /// Field formatter to format amount fields.
        /// </summary>
        public Guid FormatterId
        {
            get { return _formatterId; }
            set { _formatterId = value; }
        }

        /// <summary>
        /// Field formatter to format amount fields.
        /// </summary>
        public FieldFormatterAmount Formatter
        {
            get
            {
                // An unset id short-circuits before any lookup, so neither the hook nor the
                // collection is asked for Guid.Empty.
                if (_formatterId.Equals(Guid.Empty))
                    return null;
                // The `as` cast returns null when the hook yields a formatter of another type, so
                // callers see "no formatter" rather than an exception.
                if (GetFieldFormatter != null)
                    return GetFieldFormatter(_formatterId) as FieldFormatterAmount;

                // Fallback used only when no hook is attached.
                return FieldFormattersCollection.GetItem(_formatterId) as FieldFormatterAmount;
            }
            set
            {
                // Null clears the reference; otherwise only the component's Id is kept, not the
                // object, so later reads resolve it again.
                if (value == null)
                    _formatterId = Guid.Empty;
                else
                    _formatterId = value.Id;
            }
        }

        /// <summary>
        /// Assigning Guid.Empty is silently ignored. This covers LoadFromXml and
        /// ReplaceComponentId: an empty value there leaves the previous locator in place.
        /// </summary>
        public Guid LocatorAmountsId
        {
            get { return locatorAmountsId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorAmountsId = value;
            }
        }

        /// <summary>
        /// Locator to search Amounts parts like Symbol, DecimalSeparatorChar, GroupSeparatorChar, etc.
        /// </summary>
        public ILocator LocatorAmounts
        {
            get
            {
                if (locatorAmountsId.Equals(Guid.Empty))
                    return null;
                if (GetLocator != null)
                    return GetLocator(locatorAmountsId);

                return LocatorsCollection.GetItem(locatorAmountsId);
            }
            set
            {
                // The only path that can reset the locator id to Guid.Empty.
                if (value == null)
                    locatorAmountsId = Guid.Empty;
                else
                    locatorAmountsId = value.Id;
            }
        }

        /// <summary>
        /// User set id of Database used for searching Taxrates.
        /// </summary>
        public Guid TaxRatesDatabaseId
        {
            get { return _taxRatesDatabaseId; }
            set
            {
                // Guid.Empty is ignored, as for LocatorAmountsId.
                if (!value.Equals(Guid.Empty))
                    _taxRatesDatabaseId = value;
            }
        }

        /// <summary>
        /// User set Database for searching Taxrates.
        /// </summary>
        public LocalDatabase TaxRatesDatabase
        {
            get 
            {
                // Resolved through the same hook as CurrencyDatabase; the `as LocalDatabase` cast
                // yields null if the id points to another dataset type.
                if (_taxRatesDatabaseId.Equals(Guid.Empty))
                    return null;
                if (GetDatabaseSettings != null)
                    return GetDatabaseSettings(_taxRatesDatabaseId) as LocalDatabase;

                return DatabasesCollection.GetItem(_taxRatesDatabaseId) as LocalDatabase;
            }
            set
            {
                // Null is the only way to clear the tax-rate database id.
                if (value == null)
                    _taxRatesDatabaseId = Guid.Empty;
                else
                    _taxRatesDatabaseId = value.Id;
            }
        }

        /// <summary>
        /// User set id of Databaseto be used for searching Currency, if not set, NextGeneration server functions will be used (Default dictionary).
        /// </summary>
        public Guid CurrencyDatabaseId
        {
            get { return _currencyDatabaseId; }
            set
            {
                // Guid.Empty is ignored, so an unset currency id can only come from construction
                // or from CurrencyDatabase = null.
                if (!value.Equals(Guid.Empty))
                    _currencyDatabaseId = value;
            }
        }

        /// <summary>
        /// User set dictionary to be used for searching Currency, if not set, NextGeneration server functions will be used (Default dictionary).
        /// </summary>
        public Dictionary CurrencyDatabase
        {
            get 
            {
                // Unlike the tax-rate database, a null result here is allowed by Validate.
                if (_currencyDatabaseId.Equals(Guid.Empty))
                    return null;
                if (GetDatabaseSettings != null)
                    return GetDatabaseSettings(_currencyDatabaseId) as Dictionary;

                // The `as Dictionary` cast returns null when the stored id belongs to another
                // dataset type.
                return DatabasesCollection.GetItem(_currencyDatabaseId) as Dictionary;
            }
            set
            {
                if (value == null)
                    _currencyDatabaseId = Guid.Empty;
                else
                    _currencyDatabaseId = value.Id;
            }
        }

        /// <summary>
        /// If true, then total value may be zero.
        /// </summary>
        public bool AllowZeroTotal { get; set; }

        /// <summary>
        /// Returned by CheckValidTaxrate whenever only one of net or tax amount is non-zero, or
        /// when no loaded rate matches, so it decides whether those cases pass.
        /// </summary>
        public bool AllowInvalidTaxRates { get; set; }

        /// <summary>
        /// If true, then confirm is required if sum of all taxrates differ from 100% and there are less than 2 amount fields with value.
        /// </summary>
        public bool ConfirmOnSingleAmount { get; set; }

        /// <summary>
        /// If value is set, then confirm is required if this value is reached (even is calculated value is correct).
        /// </summary>
        public decimal ConfirmOnTotal { get; set; }

        /// <summary>
        /// If true, then NetAmount cannot be less than value set in A subtotal (not valid if rule is in mode Zero or Single)
        /// </summary>
        public bool OverrideSubTotals { get; set; }

        /// <summary>
        /// If true (and Override is not empty), then validation is not tested, else field Override must be true.
        /// </summary>
        public bool OverrideAmounts { get; set; }

        /// <summary>
        /// Filled by the constructor with the fixed invoice field list.
        /// </summary>
        public List<IValidationRuleField> Fields { get; set; } 

        #endregion

        #region Functions

        #region Public
        /// <summary>
        /// Validate results
        /// </summary>
        /// <param name="doc">Document containing results</param>
        /// <param name="field">Result to validate</param>
        /// <param name="validationSettings"></param>
        /// <param name="docProcess"></param>
        /// <returns>Valid validation rule result</returns>
        public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative,
            IValidationRuleField subField, IDocumentProcess docProcess, IProgress<Common.Structures.ProgressMessage> progress, CancellationToken ct, Common.Settings.SettingsProfile validationSettings = null)
        {
            var resultInv = new ValidationRuleResult(true);
            

            return resultInv;
        }


        /// <summary>
        /// Strips minus signs from every Total alternative. It also strips them from SubTotal
        /// alternatives on Total's page whose line lies in a band around Total's line: bottom at
        /// most 0.15 below Total's bottom and top at least 0.2 above Total's top. Example: Total
        /// top 5.0, bottom 5.3 accepts lines with bottom ≤ 5.45 and top ≥ 4.8. With Total null, no
        /// SubTotal alternative passes the filter.
        /// </summary>
        private void CheckAmountsPrevented(InvoiceLocatorResult result, List<decimal> taxRates)
        {
            if (result.Total != null)
                result.Total.Alternatives.ForEach((p) => p.Value = p.Value.Replace("-", ""));

            result.SubTotal?.Alternatives.Where(p => result.Total != null && p != result.Total &&
                p.PageIndex == result.Total.PageIndex && p.Line.Bottom <= result.Total.Line.Bottom + 0.15d && p.Line.Top >= result.Total.Line.Top - 0.2d)
                .ToList().ForEach((p) => p.Value = p.Value.Replace("-", ""));
        }

        /// <summary>
        /// Returns whether a net/tax pair fits a tax rate and may rewrite the rate field. Both
        /// amounts zero clears the rate's alternatives and passes. Exactly one zero sets the rate
        /// to "0" and returns AllowInvalidTaxRates. Otherwise the loaded rates are tried as
        /// described below.
        /// </summary>
        private bool CheckValidTaxrate(IExtractionResult resAmount, IExtractionResult resTaxAmount, IExtractionResult resTaxRate, List<decimal> taxRates)
        {
            decimal val1 = ConvertToDecimal(resAmount);
            decimal val2 = ConvertToDecimal(resTaxAmount);
            decimal val3 = ConvertToDecimal(resTaxRate);

            if (val1 == 0 && val2 == 0)
            {
                if (resTaxRate != null)
                    resTaxRate.Alternatives.Clear();
                return true;
            }
            if (val1 == 0 || val2 == 0) //NetAmount or TaxAmount has amount
            {
                if (resTaxRate != null)
                    resTaxRate.Value = "0";
                return AllowInvalidTaxRates;
            }
            // Every loaded rate is tried in order; the first match wins.
            for (int i = 0; i < taxRates.Count; i++)
            {
                // Inclusive window of ±Tolerance around the tax amount. Example: net 100, tax
                // 19.00, rates [7, 19], Tolerance 0.01. 7 gives 7.00, outside 18.99–19.01. 19
                // gives 19.00, a match.
                if ((val1 * taxRates[i]) / 100 >= val2 - Tolerance && (val1 * taxRates[i]) / 100 <= val2 + Tolerance)
                {
                    // An extracted rate that differs from the matched one, including a missing or
                    // unreadable rate converted to 0, is replaced by the matched rate.
                    if (val3 != taxRates[i] && resTaxRate != null)  //amount must be or is in another taxrate
                    {
                        resTaxRate.Alternatives.Clear();
                        // decimal.ToString follows the current culture, so a decimal comma is
                        // turned into a dot before storing.
                        resTaxRate.Alternatives.Add(new Alternative() { Value = taxRates[i].ToString().Replace(",", ".") });
                    }

                    return true;
                }
            }

            // No rate matched: the rate field receives the implied rate, rounded to two places.
            // Example: net 100, tax 18.5 gives 18.50, stored as "18.50".
            if (resTaxRate != null)
                resTaxRate.Value = Math.Round((val2 / val1) * 100, 2).ToString().Replace(",", ".");

            return AllowInvalidTaxRates;
        }

        /// <summary>
        /// Loads up to four tax rates for the country in countryField, falling back to the first
        /// database row. Any failure is rethrown as a plain Exception naming the country code and
        /// carrying only the original message, not the original exception. Such failures include an
        /// unset database, an empty data list, a country value shorter than two characters, or an
        /// unparsable rate.
        /// </summary>
        private List<decimal> LoadCountryTaxRates(IExtractionResult countryField)
        {
            try
            {
                // DataList is reloaded on each call; StoreItems sets it to null, so it cannot be
                // assumed to be loaded already.
                TaxRatesDatabase.LoadDataList();
                LocalDbData tax = null;

                if (countryField != null &&
                    !string.IsNullOrWhiteSpace(countryField.Value))
                {
                    // Only the first two characters of the country value are compared with the
                    // row's first field, ignoring case, e.g. "de-123" matches a row keyed "DE".
                    tax = TaxRatesDatabase.DataList.FirstOrDefault(p => p.Fields[0].SearchValue.Equals(countryField.Value.Substring(0, 2), StringComparison.InvariantCultureIgnoreCase));
                }

                if (tax == null)
                {
                    // An unknown or blank country uses the first row. If the list is empty, tax
                    // stays null and the loop below throws, which the catch rewraps.
                    tax = TaxRatesDatabase.DataList.FirstOrDefault();
                }

                var taxRates = new List<decimal>();
                // Columns 1 to 4 of the row hold the rates; blank columns are skipped, so the list
                // may hold fewer than four entries.
                for (int i = 1; i <= 4; i++)
                {
                    if (!string.IsNullOrWhiteSpace(tax.Fields[i].SearchValue))
                    {
                        // Presence is tested on SearchValue but the number is read from Key,
                        // parsed invariantly after comma-to-dot, e.g. "7,5" gives 7.5.
                        taxRates.Add(decimal.Parse(tax.Fields[i].Key.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                return taxRates;
            }
            catch (Exception exc)
            {
                throw new Exception("Error loading taxrates for countrycode '" + (countryField != null && !string.IsNullOrWhiteSpace(countryField.Value) ? countryField.Value : "") + "'. Message: " + exc.Message);
            }
        }


        #endregion

        #region Protected
        /// <summary>
        /// Resolves the extraction result mapped to a rule field and reformats its value in place
        /// with the configured or a default amount formatter. An unmapped rule field returns null.
        /// A mapped name with no matching result leaves result null, and the next line throws
        /// NullReferenceException.
        /// </summary>
        private IExtractionResult GetFieldResult(IEnumerable<ValidationField> valFields, List<IExtractionResult> results, Guid ruleFieldId)
        {
            var valField = valFields.FirstOrDefault(p => p.ValidationRuleFieldId == ruleFieldId || p.ValidationRuleFieldId2 == ruleFieldId);
            if (valField != null)
            {
                var result = results.FirstOrDefault(p=>p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase)); 

                var formatter = Formatter ?? new FieldFormatterAmount();
                result.Value = formatter.FormatValue(result.Value);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetFieldResult but leaves the value untouched; it returns null both when
        /// the rule field is unmapped and when no result carries the mapped name.
        /// </summary>
        private IExtractionResult GetMappedField(IEnumerable<ValidationField> valFields, List<IExtractionResult> results, Guid ruleFieldId)
        {
            var valField = valFields.FirstOrDefault(p => p.ValidationRuleFieldId == ruleFieldId || p.ValidationRuleFieldId2 == ruleFieldId);
            if (valField != null)
            {
                return results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// With val 0 and no forceOverride, the existing text is kept and only reformatted, a blank
        /// value becoming "0". Otherwise val replaces it, so forceOverride is the only way to write
        /// an explicit zero over an existing amount.
        /// </summary>
        private void UpdateFieldValue(IExtractionResult field, decimal val = 0, bool forceOverride = false)
        {
            if (field != null)
            {
                var formatter = Formatter ?? new FieldFormatterAmount();
                if (val == 0 && !forceOverride)
                {
                    if (string.IsNullOrWhiteSpace(field.Value))
                        field.Value = "0";
                    field.Value = formatter.FormatValue(field.Value);
                }
                else
                {
                    field.Value = formatter.FormatValue(val.ToString());
                }
            }
        }

        /// <summary>
        /// Only the first alternative is marked. First() throws InvalidOperationException when the
        /// field has no alternatives, and IsValidationModified is reset on every call.
        /// </summary>
        private void UpdateFieldIsValid(IExtractionResult field, ValidationRuleResult resVal)
        {
            if (field != null)
            {
                field.Alternatives.First().IsValidationRuleValid = resVal.IsValidAll;
                field.Alternatives.First().ErrDescription = resVal.ErrDescription;
                field.Alternatives.First().IsValidationModified = false;
            }
        }



        /// <summary>
        /// Keeps only digits, '-', '.' and ',' and parses invariantly after turning commas into
        /// dots. "EUR 12,50" gives 12.50. "1,234.50" becomes "1.234.50" and decimal.Parse throws
        /// FormatException. A null result counts as 0.
        /// </summary>
        private decimal ConvertToDecimal(IExtractionResult res)
        {
            if (res == null)
                return 0;

            string allowedChars = "-01234567890.,";
            string value = new string(res.Value.Where(c => allowedChars.Contains(c)).ToArray());

            // Text with no digits, or a lone separator, yields 0 instead of reaching
            // decimal.Parse.
            if (string.IsNullOrEmpty(value) || value.Equals(".") || value.Equals(","))
                return 0;

            return decimal.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture);
        }

        #endregion

        #region Xml
        /// <summary>
        /// Save objects configuration to xml 
        /// </summary>
        /// <param name="xml"></param>
        /// <returns>Root element of objects configuration</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The base element receives one child per setting; element names must match those read
            // in LoadFromXml.
            var xnMain = base.SaveToXml(xml);

            var xeNode = xml.CreateElement("AllowZeroTotal");
            xeNode.InnerText = AllowZeroTotal.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("FieldOverride");
            xeNode.InnerText = FieldOverride;
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("FieldCountry");
            xeNode.InnerText = FieldCountry;
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("FormatterId");
            xeNode.InnerText = FormatterId.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("LocatorAmountsId");
            xeNode.InnerText = LocatorAmountsId.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("TaxRatesDatabaseId");
            xeNode.InnerText = TaxRatesDatabaseId.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("CurrencyDatabaseId");
            xeNode.InnerText = CurrencyDatabaseId.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("Tolerance");
            // decimal.ToString uses the current culture, so the decimal separator written depends
            // on the machine's culture.
            xeNode.InnerText = Tolerance.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("OverrideSubTotals");
            xeNode.InnerText = OverrideSubTotals.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("OverrideAmounts");
            xeNode.InnerText = OverrideAmounts.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("ConfirmOnSingleAmount");
            xeNode.InnerText = ConfirmOnSingleAmount.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("ConfirmOnTotal");
            xeNode.InnerText = ConfirmOnTotal.ToString();
            xnMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("AllowInvalidTaxRates");
            xeNode.InnerText = AllowInvalidTaxRates.ToString();
            xnMain.AppendChild(xeNode);
                        
            return xnMain;
        }

        /// <summary>
        /// Restore objects configuration from xml
        /// </summary>
        /// <param name="xnMain">Main node of objects definition</param>
        /// <returns>This object</returns>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base settings are restored first; the child elements are then read by name, so their
            // order in the XML does not matter.
            base.LoadFromXml(xnMain, optional);

            AllowZeroTotal = Common.SettingsLoader.LoadBoolean(xnMain, "AllowZeroTotal", optional);
            // FormatterId accepts Guid.Empty, while the three Guid setters below ignore it. If
            // SettingsLoader.LoadGuid yields Guid.Empty for those, the object keeps its current
            // id.
            FormatterId = Common.SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            TaxRatesDatabaseId = Common.SettingsLoader.LoadGuid(xnMain, "TaxRatesDatabaseId", optional);
            CurrencyDatabaseId = Common.SettingsLoader.LoadGuid(xnMain, "CurrencyDatabaseId", optional);
            Tolerance = Common.SettingsLoader.LoadDecimal(xnMain, "Tolerance", optional);
            FieldOverride = Common.SettingsLoader.LoadString(xnMain, "FieldOverride", optional);
            FieldCountry = Common.SettingsLoader.LoadString(xnMain, "FieldCountry", optional);

            ConfirmOnSingleAmount = Common.SettingsLoader.LoadBoolean(xnMain, "ConfirmOnSingleAmount", optional);
            OverrideSubTotals = Common.SettingsLoader.LoadBoolean(xnMain, "OverrideSubTotals", optional);
            OverrideAmounts = Common.SettingsLoader.LoadBoolean(xnMain, "OverrideAmounts", optional);
            ConfirmOnTotal = Common.SettingsLoader.LoadDecimal(xnMain, "ConfirmOnTotal", optional);
            AllowInvalidTaxRates = Common.SettingsLoader.LoadBoolean(xnMain, "AllowInvalidTaxRates", optional);

            LocatorAmountsId = SettingsLoader.LoadGuid(xnMain, "LocatorAmountsId", optional);

            return this;
        }


        /// <summary>
        /// Validate the component
        /// </summary>
        /// <returns>List of validate results</returns>
        public override List<ValidateResult> Validate()
        {
            // Collects configuration errors rather than throwing. A tax-rate database and an
            // amounts locator are required. A currency dictionary is optional, but when set it
            // must be a replace-values dictionary.
            var result = new List<ValidateResult>();

            if (TaxRatesDatabase == null)
                result.Add(new ValidateResult("Taxrates database not set"));

            if (LocatorAmounts == null)
                result.Add(new ValidateResult("Amounts locator not set"));

            if (CurrencyDatabase != null &&
                !CurrencyDatabase.IsReplaceValues)
            {
                result.Add(new ValidateResult("Currency dictionary must be a dictionary with replace values"));
            }

            return result;
        }

        /// <summary>
        /// Before registration, the tax-rate database's loaded rows are dropped by setting DataList
        /// to null; LoadCountryTaxRates reloads them through LoadDataList. Each component is added
        /// once to StoredComponents, and then StoreItems runs on every stored component.
        /// </summary>
        public override void StoreItems()
        {
            if (TaxRatesDatabase != null)
            {
                TaxRatesDatabase.DataList = null;
                if (!StoredComponents.Contains(TaxRatesDatabase))
                    StoredComponents.Add(TaxRatesDatabase);
            }

            if (Formatter != null &&
                !StoredComponents.Contains(Formatter))
                StoredComponents.Add(Formatter);

            if (LocatorAmounts != null &&
                !StoredComponents.Contains(LocatorAmounts))
                StoredComponents.Add(LocatorAmounts);

            StoredComponents.ForEach(p => p.StoreItems());
        }

        /// <summary>
        /// Checks only the locator, formatter and tax-rate database ids. Passing Guid.Empty returns
        /// true when any of these is unset.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            if (LocatorAmountsId.Equals(id))
                return true;
            if (FormatterId.Equals(id))
                return true;
            if (TaxRatesDatabaseId.Equals(id))
                return true;

            return false;
        }
        /// <summary>
        /// Each id is checked independently. Replacing with Guid.Empty clears only FormatterId,
        /// because the locator and tax-rate database setters ignore Guid.Empty.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (LocatorAmountsId.Equals(oldId))
                LocatorAmountsId = newId;
            if (FormatterId.Equals(oldId))
                FormatterId = newId;
            if (TaxRatesDatabaseId.Equals(oldId))
                TaxRatesDatabaseId = newId;
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// Plain data holder for one rule field; instances are created with Id and Name set in the
    /// ValidationRuleInvoice constructor.
    /// </summary>
    [Serializable]
    public class ValidationRuleInvoiceField : IValidationRuleField
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsSearch { get; set; }

        public bool IsReplace { get; set; }

        public int VisibleIndex { get; set; }

        /// <summary>
        /// The parent ids are not inspected and the list is always empty, so a field never reports
        /// configuration errors.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return new List<ValidateResult>();
        }
    }
}
