/*
 * Fills one InvoiceLocatorResult with invoice number, date, total, subtotal, tax total, per-rate
 * net and tax amounts, invoice type and currency by driving child locators that are linked by Guid
 * and looked up on each read. Execute resolves a template name, then for each stored field zone of
 * that template it temporarily reshapes a borrowed child locator, searches, and restores it. A
 * number or date still empty afterwards is found by a plain child run. In Advanced mode, country
 * tax rates from a local database drive subset-sum and rate-ratio searches that split the total.
 * Settings round-trip through XML and component bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Training;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>
    /// Only Guids are kept for the child locators and the tax-rate database. Each object property
    /// resolves its Guid again on every read, so one instance can see different objects if the
    /// static lookup handlers or the collections change between calls.
    /// </summary>
    [Serializable]
    public class InvoiceLocator : FormatLocator, IInvoiceLocator, ITrainable
    {
        #region Properties Static
        /// <summary>
        /// Method used to retrieve the actual locator depending on its Id
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        /// <summary>
        /// Method to retrieve the BaseDataset of the supplied DatabaseId
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;
        #endregion

        #region Properties
        /// <summary>
        /// Returns this locator type
        /// </summary>
        public override LocatorTypes LocatorType
        {
            get { return LocatorTypes.AmountLocator; }
        }

        /// <summary>
        /// Results of the InvoiceLocator
        /// </summary>
        public List<IInvoiceLocatorResult> Results { get; set; } = new List<IInvoiceLocatorResult>();

        /// <summary>
        /// By how much should the on page matching region be enlarged (in % on X-Axel)
        /// </summary>
        public int MarginX { get; set; } = 2;

        /// <summary>
        /// By how much should the on page matching region be enlarged (in % on Y-Axel)
        /// </summary>
        public int MarginY { get; set; } = 2;

        /// <summary>
        /// Credit note indicator
        /// </summary>
        public string IndicatorCreditNote { get; set; } = "C";

        /// <summary>
        /// Invoice indicator
        /// </summary>
        public string IndicatorInvoice { get; set; } = "I";

        /// <summary>
        /// Tolerance to be used in calcutions to compare amounts
        /// </summary>
        public decimal Tolerance { get; set; } = 0.01M;

        /// <summary>
        /// Number of times a locations must remain unchanged in order to auto-train
        /// </summary>
        public int MinChangedCounter { get; set; } = 1;

        /// <summary>
        /// The type of invoice locator
        /// </summary>
        public InvoiceLocatorTypes InvoiceLocatorType { get; set; }

        /// <summary>
        /// Store total zone
        /// </summary>
        public bool AutoTrainTotal { get; set; } = false;

        /// <summary>
        /// Store subTotal zone
        /// </summary>
        public bool AutoTrainSubTotal { get; set; } = false;

        /// <summary>
        /// Store taxTotal zone
        /// </summary>
        public bool AutoTrainTaxTotal { get; set; } = false;

        /// <summary>
        /// Store net amounts zones
        /// </summary>
        public bool AutoTrainNetAmounts { get; set; } = false;

        /// <summary>
        /// Store tax amounts zones
        /// </summary>
        public bool AutoTrainTaxAmounts { get; set; } = false;

        /// <summary>
        /// Store currency zones
        /// </summary>
        public bool AutoTrainCurrency { get; set; } = false;

        /// <summary>
        /// Store invoice date zones
        /// </summary>
        public bool AutoTrainInvoiceDate { get; set; } = false;

        /// <summary>
        /// Store total invoice number zones
        /// </summary>
        public bool AutoTrainInvoiceNumber { get; set; } = false;

        /// <summary>
        /// Last-resort currency. Execute assigns it only when the trained zone and the search
        /// around the total both leave Currency empty; a blank or whitespace value skips the
        /// fallback and Currency stays null.
        /// </summary>
        public string CurrencyDefault { get; set; }
        #endregion
        #region ITrainable
        /// <summary>
        /// Marks if the locator is possible to train with the zone trainer
        /// </summary>
        public bool TrainingActivated { get; set; }

        /// <summary>
        /// Field zone definitions
        /// </summary>
        public List<IInvoiceLocatorField> Fields { get; set; }

        /// <summary>
        /// Template extraction field
        /// </summary>
        public string FieldTemplateId { get; set; }

        /// <summary>
        /// Country extraction field
        /// </summary>
        public string FieldCountry { get; set; }
        #endregion ITrainable

        #region Locators
        /// <summary>
        /// Guid.Empty in this field means no template locator is linked. The same pattern of
        /// protected Guid, Id property and resolving object property repeats for every child
        /// locator below, and the XML, validation and component methods all work on the Guids.
        /// </summary>
        protected Guid locatorTemplateId;
        public Guid LocatorTemplateId
        {
            get { return locatorTemplateId; }
            set
            {
                // Assigning Guid.Empty through this property leaves the current link in place, so
                // an empty id read from XML or passed to ReplaceComponentId cannot unlink; only
                // setting LocatorTemplate to null clears it.
                if (!value.Equals(Guid.Empty))
                    locatorTemplateId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorTemplateId"/>. 
        /// </summary>
        public ILocator LocatorTemplate
        {
            get
            {
                // An unlinked locator returns null before any lookup, so no handler or collection
                // is ever asked for Guid.Empty.
                if (locatorTemplateId.Equals(Guid.Empty))
                    return null;

                // A subscribed static handler wins over the collection. Because the event is
                // static, one handler serves every InvoiceLocator, and with several subscribers
                // invoking the delegate returns only the last handler's result.
                if (GetLocator != null)
                    return GetLocator(locatorTemplateId);

                // Without a handler the shared LocatorsCollection answers, and its answer goes
                // straight to callers such as Execute.
                return LocatorsCollection.GetItem(locatorTemplateId);
            }
            set
            {
                // Only the Id of the given locator is kept, not the object, so a later read goes
                // through the lookup again and may return a different instance with the same Id.
                if (value == null)
                    locatorTemplateId = Guid.Empty;
                else
                    locatorTemplateId = value.Id;
            }
        }

        /// <summary>
        /// Links the amounts locator. Execute runs it for the amount candidates and for the
        /// credit-note sign check, and borrows it (or its first ComboLocator item) for trained
        /// NetAmount, TaxAmount, SubTotal, Cost and Discount zones; Execute dereferences it without
        /// a null check.
        /// </summary>
        protected Guid locatorAmountsId;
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
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorAmountsId"/>. 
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
                if (value == null)
                    locatorAmountsId = Guid.Empty;
                else
                    locatorAmountsId = value.Id;
            }
        }

        /// <summary>
        /// Links the total-amount locator, which is borrowed for a trained Total zone. Its
        /// alternatives feed the Total choice, and their highest confidence picks the total on the
        /// second combination pass.
        /// </summary>
        protected Guid locatorTotalAmountId;
        public Guid LocatorTotalAmountId
        {
            get { return locatorTotalAmountId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorTotalAmountId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorTotalAmountId"/>. 
        /// </summary>
        public ILocator LocatorTotalAmount
        {
            get
            {
                if (locatorTotalAmountId.Equals(Guid.Empty))
                    return null;

                if (GetLocator != null)
                    return GetLocator(locatorTotalAmountId);

                return LocatorsCollection.GetItem(locatorTotalAmountId);
            }
            set
            {
                if (value == null)
                    locatorTotalAmountId = Guid.Empty;
                else
                    locatorTotalAmountId = value.Id;
            }
        }

        /// <summary>
        /// Links the invoice-number locator. It is borrowed for a trained InvoiceNumber zone and
        /// run directly when no trained value was found, with no null check, so Execute needs it
        /// resolved.
        /// </summary>
        protected Guid locatorInvoiceNumberId;
        public Guid LocatorInvoiceNumberId
        {
            get { return locatorInvoiceNumberId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorInvoiceNumberId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorInvoiceNumberId"/>. 
        /// </summary>
        public ILocator LocatorInvoiceNumber
        {
            get
            {
                if (locatorInvoiceNumberId.Equals(Guid.Empty))
                    return null;

                if (GetLocator != null)
                    return GetLocator(locatorInvoiceNumberId);

                return LocatorsCollection.GetItem(locatorInvoiceNumberId);
            }
            set
            {
                if (value == null)
                    locatorInvoiceNumberId = Guid.Empty;
                else
                    locatorInvoiceNumberId = value.Id;
            }
        }

        /// <summary>
        /// Links the invoice-date locator, which is used the same way as the invoice-number
        /// locator: borrowed for a trained zone, otherwise run directly with its first alternative
        /// taken.
        /// </summary>
        protected Guid locatorInvoiceDateId;
        public Guid LocatorInvoiceDateId
        {
            get { return locatorInvoiceDateId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorInvoiceDateId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorInvoiceDateId"/>. 
        /// </summary>
        public ILocator LocatorInvoiceDate
        {
            get
            {
                if (locatorInvoiceDateId.Equals(Guid.Empty))
                    return null;

                if (GetLocator != null)
                    return GetLocator(locatorInvoiceDateId);

                return LocatorsCollection.GetItem(locatorInvoiceDateId);
            }
            set
            {
                if (value == null)
                    locatorInvoiceDateId = Guid.Empty;
                else
                    locatorInvoiceDateId = value.Id;
            }
        }

        /// <summary>
        /// Links the tax-rates locator. It is never borrowed for zones. In Advanced mode Execute
        /// clones it and runs the clone in a band around the total row to collect the printed rates
        /// handed to SearchAllAmounts.
        /// </summary>
        protected Guid locatorTaxRatesId;
        public Guid LocatorTaxRatesId
        {
            get { return locatorTaxRatesId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorTaxRatesId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorTaxRatesId"/>. 
        /// </summary>
        public ILocator LocatorTaxRates
        {
            get
            {
                if (locatorTaxRatesId.Equals(Guid.Empty))
                    return null;

                if (GetLocator != null)
                    return GetLocator(locatorTaxRatesId);

                return LocatorsCollection.GetItem(locatorTaxRatesId);
            }
            set
            {
                if (value == null)
                    locatorTaxRatesId = Guid.Empty;
                else
                    locatorTaxRatesId = value.Id;
            }
        }

        /// <summary>
        /// Links the credit-note locator. It runs only when no negative amount equal to the total
        /// was found, and any alternative it returns turns InvoiceType into the credit-note
        /// indicator.
        /// </summary>
        protected Guid locatorCreditNoteId;
        public Guid LocatorCreditNoteId
        {
            get { return locatorCreditNoteId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorCreditNoteId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorCreditNoteId"/>. 
        /// </summary>
        public ILocator LocatorCreditNote
        {
            get
            {
                if (locatorCreditNoteId.Equals(Guid.Empty))
                    return null;

                if (GetLocator != null)
                    return GetLocator(locatorCreditNoteId);

                return LocatorsCollection.GetItem(locatorCreditNoteId);
            }
            set
            {
                if (value == null)
                    locatorCreditNoteId = Guid.Empty;
                else
                    locatorCreditNoteId = value.Id;
            }
        }

        /// <summary>
        /// Links the currency locator. Execute borrows it (or its first ComboLocator item) for a
        /// trained Currency zone and clones it for region searches on the found currency line or
        /// below the total.
        /// </summary>
        protected Guid locatorCurrencyId;
        public Guid LocatorCurrencyId
        {
            get { return locatorCurrencyId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorCurrencyId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorCurrencyId"/>. 
        /// </summary>
        public ILocator LocatorCurrency
        {
            get
            {
                if (locatorCurrencyId.Equals(Guid.Empty))
                    return null;

                if (GetLocator != null)
                    return GetLocator(locatorCurrencyId);

                return LocatorsCollection.GetItem(locatorCurrencyId);
            }
            set
            {
                if (value == null)
                    locatorCurrencyId = Guid.Empty;
                else
                    locatorCurrencyId = value.Id;
            }
        }

        /// <summary>
        /// Links the optional country locator. LoadCountryTaxRates runs it through a
        /// null-conditional call, so an unlinked locator falls through to the FieldCountry
        /// extraction field, and Validate does not require it.
        /// </summary>
        protected Guid locatorCountryId;
        public Guid LocatorCountryId
        {
            get { return locatorCountryId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    locatorCountryId = value;
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="ILocator"/> result based on the <see cref="LocatorCountryId"/>. 
        /// </summary>
        public ILocator LocatorCountry
        {
            get
            {
                if (locatorCountryId.Equals(Guid.Empty))
                    return null;

                if (GetLocator != null)
                    return GetLocator(locatorCountryId);

                return LocatorsCollection.GetItem(locatorCountryId);
            }
            set
            {
                if (value == null)
                    locatorCountryId = Guid.Empty;
                else
                    locatorCountryId = value.Id;
            }
        }
        #endregion

        #region Database
        /// <summary>
        /// Guid of the tax-rate database. It follows the same rules as the locator ids: Empty means
        /// unset, and assigning Empty is ignored.
        /// </summary>
        private Guid _taxRatesDatabaseId;
        /// <summary>
        /// Gets or sets the zone (take/remove) database.
        /// </summary>
        /// <value>The zone database.</value>
        public Guid TaxRatesDatabaseId
        {
            get { return _taxRatesDatabaseId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    _taxRatesDatabaseId = value;
            }
        }

        /// <summary>
        /// Resolved with an as-cast to LocalDatabase, so an entry of another database type reads as
        /// null. LoadCountryTaxRates uses it without a null check, and Validate reports it missing
        /// only in Advanced mode.
        /// </summary>
        public LocalDatabase TaxRatesDatabase
        {
            get
            {
                if (_taxRatesDatabaseId.Equals(Guid.Empty))
                    return null;

                if (GetDatabaseSettings != null)
                    return GetDatabaseSettings(_taxRatesDatabaseId) as LocalDatabase;

                return DatabasesCollection.GetItem(_taxRatesDatabaseId) as LocalDatabase;
            }
            set
            {
                if (value == null)
                    _taxRatesDatabaseId = Guid.Empty;
                else
                    _taxRatesDatabaseId = value.Id;
            }
        }
        #endregion
        /// <summary>
        /// Builds the default field list and turns training on. Field names double as property
        /// names on InvoiceLocatorResult, because Execute reads and writes result values by
        /// reflection on field.Name.
        /// </summary>
        public InvoiceLocator()
        {
            // The Guids are constant so that zones stored per field Id in FieldTemplateStore line
            // up across instances. Capacity 23 equals the entry count. IsFixedField marks the two
            // fields whose stored zone also replaces the search region. TaxTotal and the TaxRate
            // fields are skipped by name in Execute, not through IsTrainable.
            Fields = new List<IInvoiceLocatorField>(23)
                {
                    new InvoiceLocatorField {Id= new Guid("8CEEB8C1-03E0-4080-8586-6C774F701AC6"), Name="InvoiceNumber", IsFixedField=true},
                    new InvoiceLocatorField {Id= new Guid("8920F04B-7E4E-4FAA-AE34-59078CF12EFD"), Name="InvoiceDate", IsFixedField=true},
                    new InvoiceLocatorField {Id= new Guid("6D7F0777-05F3-478E-A2A8-D2194EE947FC"), Name="Currency"},
                    new InvoiceLocatorField {Id= new Guid("BB589B74-14FF-4D6E-97F3-1D43FAE4E481"), Name="NetAmount0"},
                    new InvoiceLocatorField {Id= new Guid("2BD26F8B-46A4-41E0-B8BE-AF21A23E2474"), Name="NetAmount1"},
                    new InvoiceLocatorField {Id= new Guid("6C56F1E5-6C5C-4C8C-90BB-5D0CFF23216D"), Name="NetAmount2"},
                    new InvoiceLocatorField {Id= new Guid("FD37739D-DD79-47EA-8034-1E45F5040F75"), Name="NetAmount3"},
                    new InvoiceLocatorField {Id= new Guid("1FAD0504-4E3C-450F-9ADA-9BFA9F353693"), Name="NetAmount4"},
                    new InvoiceLocatorField {Id= new Guid("272C477C-55A2-4737-9FB9-96EB007355B8"), Name="TaxAmount1"},
                    new InvoiceLocatorField {Id= new Guid("7D3C0738-231B-41B8-B36A-931F304E328F"), Name="TaxAmount2"},
                    new InvoiceLocatorField {Id= new Guid("76F00AE2-79AC-4122-B7A9-FC19D850A8C6"), Name="TaxAmount3"},
                    new InvoiceLocatorField {Id= new Guid("5D6396F7-F933-4DF0-B036-369B0443BDD1"), Name="TaxAmount4"},
                    new InvoiceLocatorField {Id= new Guid("60405AC9-B628-4A51-BDE8-C16BF098B65C"), Name="TaxRate1", IsTrainable=false},
                    new InvoiceLocatorField {Id= new Guid("BB61548F-61D0-495C-85A4-4FC45EA8C5AD"), Name="TaxRate2", IsTrainable=false},
                    new InvoiceLocatorField {Id= new Guid("61879D6C-16FE-47AA-8DE9-4EFBF0548330"), Name="TaxRate3", IsTrainable=false},
                    new InvoiceLocatorField {Id= new Guid("F1C3116D-0286-4AD8-9452-5402A5946220"), Name="TaxRate4", IsTrainable=false},
                    new InvoiceLocatorField {Id= new Guid("C434D2F5-9D01-4CC1-BC2B-849C35A68815"), Name="SubTotal"},
                    new InvoiceLocatorField {Id= new Guid("D4EAB8BA-1820-4FD2-926A-F525BE993A13"), Name="TaxTotal", IsTrainable=false},
                    new InvoiceLocatorField {Id= new Guid("86CE792A-E739-40F4-A0D0-D4911971EA1A"), Name="Total"},
                    new InvoiceLocatorField {Id= new Guid("0FBAB75F-011F-4178-A5AE-82F860C09C29"), Name="Cost1"},
                    new InvoiceLocatorField {Id= new Guid("9F3F3403-D516-4817-AED5-F54756371716"), Name="Cost2"},
                    new InvoiceLocatorField {Id= new Guid("9899783E-1146-41B0-AB45-45A02DBC11FB"), Name="Discount"},
                    new InvoiceLocatorField {Id= new Guid("13BCC28E-8524-4F45-A14A-96118608C2D2"), Name="InvoiceType", IsTrainable=false}
                };

            // Only this constructor turns training on; the other constructor leaves it false.
            TrainingActivated = true;
        }

        /// <summary>
        /// The argument is not read. Fields stays null and TrainingActivated stays false. Execute,
        /// UnStoreItems and GetFieldValue all enumerate Fields, so a caller using this constructor
        /// must assign Fields before those run.
        /// </summary>
        public InvoiceLocator(bool initializeDefault) : base()
        {
        }

        #region Methods
        /// <summary>
        /// Searches the configured patterns in the given file with the current region
        /// </summary>
        /// <param name="reader">The text reader to search with</param>
        /// <param name="sFileName">The file to search in</param>
        /// <returns><see cref="List{IAlternative}"/></returns>
        private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName)
        {
            // Only the first element of the tuple from SearchRegex is returned. The search uses
            // this locator's own Patterns, Region and IgnoreEmptyAlternatives.
            return reader.SearchRegex(sFileName, this.Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
        }

        /// <summary>
        /// Performs searching for locators and alternatives
        /// </summary>
        /// <param name="targetText">The text to search in</param>
        /// <param name="files">Workflow document collection.</param>
        /// <param name="processId">The background process id.</param>
        /// <param name="progress">The progress object used to report progress</param>
        /// <param name="ct">The cancellationToken to check if the process has been cancelled</param>
        /// <param name="ignorePageRestrictions">If true, all pages in the document will be searched</param>
        /// <param name="fileCriteria">Criteria for which files has to match (regular expression)</param>
        /// <param name="docProcess">The <see cref="IDocumentProcess"/> running.</param>
        /// <param name="stopOnFirst">If true, the search will stop on first alternative found</param>
        /// <returns><see cref="List{IAlternative}"/></returns>
        /// <exception cref="Exception">Template ID field '" + FieldTemplateId + "' does not exist in this document</exception>
        /// <exception cref="Exception">Error loading taxrates for countrycode '" + countryCode + "'. Message: " + ex.Message</exception>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage("Executing Invoice locator: " + this.Name, processId, ProgressTypes.Normal));

            // Becomes true when a stored zone carries the prevent-extraction marker. It then turns
            // off both the Advanced subtotal and tax split and the redistribution block further
            // down.
            bool skipDynamicTotalAmount = false;

            // Clear results form lists
            Fields.ForEach(p => p.Results.Clear());
            // Field results and Results are cleared so that no values from an earlier document
            // survive; from here on Results holds only the result created next.
            Results.Clear();

            //Create a new locator result, to be inserted in the base array
            InvoiceLocatorResult result = new InvoiceLocatorResult();
            // The result is added before it is filled, so every later assignment lands in the
            // object already in Results. Execute returns null, so Results is the only way the
            // values come out.
            Results.Add(result);

            // Retrieved the supplier template from reusing the classifier data Or from the extraction field specified
            string? templateName = null;

            // Without a template locator, the name comes from the first document's extraction
            // results, matched case-insensitively on FieldTemplateId. First throws on an empty
            // files list, and a missing field stops Execute with an exception.
            if (LocatorTemplate == null)
            {
                var tmplField = files.First().ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(this.FieldTemplateId, StringComparison.InvariantCultureIgnoreCase));
                if (tmplField != null)
                    templateName = tmplField.Value;
                else
                    throw new Exception("Template ID field '" + FieldTemplateId + "' does not exist in this document");
            }
            else
            {
                // With a template locator, only its first alternative's value is used. No
                // alternatives gives a null name, which skips the trained-zone step below.
                var resTemplate = LocatorTemplate.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess).FirstOrDefault();
                templateName = resTemplate?.Value;
            }

            // A null, empty or whitespace template name skips all stored zones, so every field is
            // found by the plain locators.
            if (!String.IsNullOrWhiteSpace(templateName))
            {
                // FindTemplate is keyed by this locator's Id and the template name. A null answer
                // becomes 0, and zero means no stored template, so no field zone is read.
                int templateId = FieldTemplateStore.Current.FindTemplate(Id, templateName) ?? 0;
                // loop through all header field zones
                foreach (var field in Fields.Where(p => !p.Name.Equals("TaxTotal") && !p.Name.StartsWith("TaxRate")))
                {
                    /// setup execution of the "core"-locator based on the fieldname (reuse the locators from the UI)
                    FormatLocator locator = null;
                    // These name tests choose which child locator to borrow for the field, and
                    // each name matches at most one block. InvoiceType matches none, so locator
                    // stays null and that field is left to the code after the loop.
                    if (field.Name.Equals("Total"))
                    {
                        // For a ComboLocator only its first item is borrowed, so the stored zone
                        // is applied to that inner locator alone. A link that is not a
                        // FormatLocator gives null and the field is skipped.
                        if (LocatorTotalAmount is ComboLocator comboLocator)
                            locator = comboLocator.ComboItems.First().Locator as FormatLocator;
                        else
                            locator = LocatorTotalAmount as FormatLocator;
                    }

                    // && binds tighter than ||, so the middle test reads Contains("Total") &&
                    // !Equals("Total"). SubTotal therefore goes to the amounts locator here, while
                    // Total keeps the total-amount locator chosen above.
                    if (field.Name.Contains("Amount") || field.Name.Contains("Total") && !field.Name.Equals("Total") || field.Name.Contains("Cost") || field.Name.Contains("Discount"))
                    {
                        if (LocatorAmounts is ComboLocator comboLocator)
                            locator = comboLocator.ComboItems.First().Locator as FormatLocator;
                        else
                            locator = LocatorAmounts as FormatLocator;
                    }

                    if (field.Name.Contains("InvoiceNumber"))
                    {
                        if (LocatorInvoiceNumber is ComboLocator comboLocator)
                            locator = comboLocator.ComboItems.First().Locator as FormatLocator;
                        else
                            locator = LocatorInvoiceNumber as FormatLocator;
                    }

                    if (field.Name.Contains("InvoiceDate"))
                    {
                        if (LocatorInvoiceDate is ComboLocator comboLocator)
                            locator = comboLocator.ComboItems.First().Locator as FormatLocator;
                        else
                            locator = LocatorInvoiceDate as FormatLocator;
                    }

                    if (field.Name.Contains("Currency"))
                    {
                        if (LocatorCurrency is ComboLocator comboLocator)
                            locator = comboLocator.ComboItems.First().Locator as FormatLocator;
                        else
                            locator = LocatorCurrency as FormatLocator;
                    }

                    // The borrowed locator is changed in place below, so its region, anchors and
                    // ignore characters are captured here and put back after the search.
                    var locatorRegion = locator?.Region;
                    var locatorAnchors = locator?.Anchors;
                    var locatorAnchorIgnoreChars = locator?.AnchorIgnoreChars;

                    /// search for matches in the saved zones
                    if (templateId > 0 && locator != null)
                    {
                        // Starts empty. Only fixed fields fill it from the stored zone, and only
                        // then can it replace the region.
                        Common.Structures.Region newZone = new Common.Structures.Region();
                        // Collects one anchor per non-blank anchor text in the stored zone. The
                        // list replaces the locator's anchors even when it stays empty.
                        var anchors = new List<LocatorAnchor>();

                        // No stored zone for this field means no trained search. The else branch
                        // sets locator to null and leaves the field to the fallbacks.
                        var zone = FieldTemplateStore.Current.ReadFieldZone(templateId, field.Id);
                        if (zone != null)
                        {
                            // A left anchor equal to the prevent-extraction marker writes that
                            // marker as the field's value, tagged with the template name. The
                            // property is then non-null, so the null-checked fallbacks for number,
                            // date and total do not replace it.
                            if (zone.AnchorLeft?.Equals(ExtractionResult.PreventExtractionString) == true)
                            {
                                locator = null;
                                skipDynamicTotalAmount = true;
                                Common.Structures.Alternative preventResult = new Common.Structures.Alternative() { Value = ExtractionResult.PreventExtractionString, TrainingInitialTemplate = templateName };
                                result.GetType().GetProperty(field.Name).SetValue(result, preventResult);
                            }
                            else
                            {
                                // Stored zone values are scaled by 100 and widened by inflate on
                                // every side. Example: Left 0.40, Top 0.10, Width 0.20 and Height
                                // 0.03 with inflate 2 give LocX 38, LocY 8, Width 24 and Height 7.
                                // For InvoiceNumber, inflate 1.5 gives LocX 38.5 and Width 23.
                                if (field.IsFixedField)
                                {
                                    // for fsixed, set the zone to the target region but with added inflate in each direction
                                    double inflate = 2.0;
                                    if (field.Name.Equals("InvoiceNumber"))
                                        inflate = 1.5;

                                    newZone.LocX = zone.Left * 100 - inflate;
                                    newZone.LocY = zone.Top * 100 - inflate;
                                    newZone.Width = zone.Width * 100 + (inflate * 2);
                                    newZone.Height = zone.Height * 100 + (inflate * 2);
                                }

                                // The left anchor is searched east of its text with weight 25, and
                                // MarginX is added to the stored distance after scaling: a stored
                                // 0.12 with MarginX 2 gives 14. MarginY is not applied to any
                                // anchor.
                                if (!String.IsNullOrWhiteSpace(zone.AnchorLeft))
                                    anchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.E }, SearchPattern = zone.AnchorLeft, Weight = 25, AnchorDistanceX = zone.AnchorLeftDistance * 100 + MarginX, AnchorDistanceLogic = AnchorDistanceLogic.Within });
                                // The top anchor lies south of its text with weight 25. Its
                                // vertical distance is the stored value times 100, with no margin.
                                if (!String.IsNullOrWhiteSpace(zone.AnchorTop))
                                    anchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.S }, SearchPattern = zone.AnchorTop, Weight = 25, AnchorDistanceY = zone.AnchorTopDistance * 100, AnchorDistanceLogic = AnchorDistanceLogic.Within });
                                // The right and bottom anchors carry weight 15, against 25 for the
                                // left and top ones.
                                if (!String.IsNullOrWhiteSpace(zone.AnchorRight))
                                    anchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.W }, SearchPattern = zone.AnchorRight, Weight = 15, AnchorDistanceX = zone.AnchorRightDistance * 100, AnchorDistanceLogic = AnchorDistanceLogic.Within });
                                if (!String.IsNullOrWhiteSpace(zone.AnchorBottom))
                                    anchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.N }, SearchPattern = zone.AnchorBottom, Weight = 15, AnchorDistanceY = zone.AnchorBottomDistance * 100, AnchorDistanceLogic = AnchorDistanceLogic.Within });
                                // The top-left anchor lies south-east of its text with weight 20
                                // and sets both distances, each scaled by 100.
                                if (!String.IsNullOrWhiteSpace(zone.AnchorTopLeft))
                                    anchors.Add(new LocatorAnchor() { AnchorPositions = new List<AnchorPositions>(1) { AnchorPositions.SE }, SearchPattern = zone.AnchorTopLeft, Weight = 20, AnchorDistanceX = zone.AnchorTopLeftDistanceX * 100, AnchorDistanceY = zone.AnchorTopLeftDistanceY * 100, AnchorDistanceLogic = AnchorDistanceLogic.Within });
                            }
                        }
                        else
                            locator = null;

                        // Locator is null here when no zone was stored, when the prevent marker
                        // was met, or when no child locator fits the field.
                        if (locator != null)
                        {
                            // The region is replaced only for fixed fields whose inflated left
                            // edge is positive. A zone whose Left lies within inflate of the page
                            // edge, such as 0.01 giving LocX -1, keeps the configured region but
                            // still gets the stored anchors.
                            if (field.IsFixedField && newZone.LocX > 0)
                                locator.Region = newZone;
                            locator.Anchors = anchors;
                            // When any anchor text contains a percent sign, the AnchorIgnoreChars
                            // string set here lacks the digits 1 and 9; otherwise it holds all ten
                            // digits.
                            if (!locator.Anchors.Any(p => p.SearchPattern.Contains("%")))
                                locator.AnchorIgnoreChars = "0123456789()._°+=-/,;* ";
                            else
                                locator.AnchorIgnoreChars = "02345678()._°+=-/,;* ";
                            // MinConfidence is not among the values captured and put back after
                            // the search, so the borrowed locator keeps 20 afterwards.
                            locator.MinConfidence = 20;
                        };
                        if (locator != null)
                        {
                            // templateId is already positive inside this block, so every field
                            // that reaches here is searched.
                            if (templateId > 0 || field.Name.Equals("Total") || field.Name.Contains("Invoice") || field.Name.Equals("Currency"))
                            {
                                // retrieve the new result
                                var resultNewZone = locator.Execute(null, files, processId, progress, ct, false, fileCriteria, docProcess).FirstOrDefault();

                                // Only a found alternative is stored. No hit leaves the property
                                // null, so the later fallbacks can still fill it.
                                if (resultNewZone != null)
                                {
                                    // Tagging with the template name marks the value as trained.
                                    // Much of the Advanced code and SearchAllAmounts checks
                                    // TrainingInitialTemplate for null before replacing a value.
                                    resultNewZone.TrainingInitialTemplate = templateName;

                                    // Set the result to the one specified (Using reflection in this case)
                                    result.GetType().GetProperty(field.Name).SetValue(result, resultNewZone);
                                }
                            }

                            // Important: set back the region etc., due to us changing the content to fit the stored zone
                            locator.Region = locatorRegion;
                            // Region, anchors and ignore characters go back to what was captured
                            // before the zone was applied, so the next field or a later plain run
                            // of the same locator starts from its configured settings.
                            locator.Anchors = locatorAnchors;
                            locator.AnchorIgnoreChars = locatorAnchorIgnoreChars;
                        }

                    }
                }
            }

            List<decimal>? taxRatesList = null;
            if (InvoiceLocatorType == InvoiceLocatorTypes.Advanced)
            {
                // LoadCountryTaxRates either returns a list, possibly empty, or throws, so a
                // failure to load rates stops Execute.
                taxRatesList = LoadCountryTaxRates(files, processId, progress, ct, docProcess);

                // A zero rate is inserted at index 0 so that index v lines up with NetAmount v,
                // TaxAmount v and TaxRate v, and every rate loop starts at 1. Example: database
                // rates 21 and 9 give [0, 21, 9].
                if (taxRatesList != null)
                    taxRatesList.Insert(0, 0);
            }

            // Find required fields based on settings (ignoring trained ones)
            if (result.InvoiceNumber == null)
                result.InvoiceNumber = LocatorInvoiceNumber.Execute(null, files, processId, progress, ct, false, fileCriteria, docProcess).FirstOrDefault();

            // As with the invoice number just before, only a null date triggers a plain run of the
            // date locator; a trained or prevent-marked value is kept.
            if (result.InvoiceDate == null)
                result.InvoiceDate = LocatorInvoiceDate.Execute(null, files, processId, progress, ct, false, fileCriteria, docProcess).FirstOrDefault();

            // Running totals for the Advanced split. They stay zero unless a combination or a set
            // subtotal fills them, and SearchAllAmounts compares the slots against them.
            decimal taxTotal = default;
            decimal subTotal = default;

            // Uses file criteria ".*" whatever fileCriteria was passed. Every minus sign is then
            // stripped from these values, so sums and ratios work on magnitudes; the sign is
            // checked later by running the amounts locator again.
            var altAmounts = LocatorAmounts.Execute(null, files, processId, progress, ct, false, ".*", docProcess);

            // fix possibly misplaced minus sign in amounts
            altAmounts.ForEach(p => p.Value = p.Value.Replace("-", ""));

            // When the total locator finds nothing but amounts exist, the largest amount becomes
            // the only total alternative. Values are parsed after commas are turned into dots, so
            // "1234,56" reads as 1234.56.
            var altTotals = LocatorTotalAmount.Execute(null, files, processId, progress, ct, false, ".*", docProcess);

            //Fix Total not always reporting proper alternatives
            if (!altTotals.Any() && altAmounts.Any())
                altTotals.Add(altAmounts.OrderByDescending(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture)).First());

            // With no total alternatives at all, the whole total-based block is skipped, and Total
            // stays null unless a trained zone set it.
            if (altTotals.Any())
            {
                // Highest confidence among the total alternatives, kept for the second pass, which
                // picks the largest total with exactly this confidence.
                var confTotal = altTotals.Max(p => p.Confidence);

                // An untrained Total takes the largest amount, and falls back to the total
                // locator's own alternatives only when no amounts exist. Example: amounts 100, 21
                // and 121 give Total 121.
                if (result.Total == null)
                {
                    result.Total = altAmounts.Any()
                        ? altAmounts.OrderByDescending(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture)).First()
                        : altTotals.OrderByDescending(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture)).First();
                }

                // The split runs only in Advanced mode and only when no prevent marker was met.
                // Its candidates are the other amounts on the total's page whose bottom is at most
                // 0.15 below the total's bottom and whose top is at most 0.2 above the total's
                // top. With total Top 0.80 and Bottom 0.82, an amount qualifies with Top at least
                // 0.60 and Bottom at most 0.97.
                if (InvoiceLocatorType == InvoiceLocatorTypes.Advanced && !skipDynamicTotalAmount)
                {
                    // Look for the subtotal on the right from the total, but has to be within the same row
                    List<IAlternative> subList = altAmounts.Where(p => p != result.Total && p.PageIndex == result.Total.PageIndex && p.Line.Bottom <= result.Total.Line.Bottom + 0.15 && p.Line.Top >= result.Total.Line.Top - 0.2).ToList();

                    // Holds the matched rate once a two-amount subset passes the rate check. Zero
                    // afterwards means no rate was confirmed, which allows the fallbacks below to
                    // run.
                    decimal taxratePerc = 0;

                    // Pass 0 works from the Total chosen above. Pass 1 runs only when pass 0 found
                    // no subset and Total is untrained: it switches Total to the largest total
                    // alternative with the highest confidence and rebuilds the candidates. Setting
                    // pass to 2 ends the loop after the current pass.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        // try to find two combinations that amount to the Total. This will Defnitively be total and subtotal
                        // go from the bottom up
                        taxratePerc = 0;

                        // do a second pass if no result and used the invoice total instead.
                        if (pass == 1)
                        {
                            // A trained Total is never swapped on the second pass.
                            if (result.Total?.TrainingInitialTemplate != null)
                                break;
                            // Takes the largest value among the total alternatives with the top
                            // confidence. The ordering is stable, so equal values keep the first
                            // one in list order.
                            result.Total = altTotals.Where(p => p.Confidence == confTotal).OrderByDescending(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture)).First();
                            subList = altAmounts.Where(p => p != result.Total && p.PageIndex == result.Total.PageIndex && p.Line.Bottom <= result.Total.Line.Bottom + 0.15 && p.Line.Top >= result.Total.Line.Top - 0.2).ToList();
                        }

                        // A SubTotal that is already set skips the search: its value becomes
                        // subTotal and the loop ends.
                        if (result.SubTotal == null)
                        {
                            // The distinct candidate values are searched for subsets that sum to
                            // Total within Tolerance, and each subset comes back sorted in
                            // descending order.
                            var bag = GetCombinationsOnSum(subList.Select(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture)).Distinct().ToList(), decimal.Parse(result.Total.Value, CultureInfo.InvariantCulture));

                            //single result in combinationsonsum, go for it.
                            if (bag.Any())
                                pass = 2;

                            // Any subset found has already set pass to 2, so no second pass
                            // follows. Two-element subsets are tried first as a net and tax pair.
                            foreach (var comboTax in bag)
                            {
                                // In a two-element subset the larger value is the net candidate
                                // and the smaller the tax candidate, because subsets are sorted in
                                // descending order.
                                if (comboTax.Count == 2)
                                {
                                    for (int v = 1; v < taxRatesList.Count; v++)
                                    {
                                        // A rate fits when net times rate over 100, rounded to 2
                                        // places, lies within Tolerance of the tax. Example:
                                        // subset [100, 21] with rate 21 gives 21.00, inside 20.99
                                        // to 21.01, so 100 becomes SubTotal and 21 becomes
                                        // TaxTotal.
                                        if (Math.Round((comboTax[0] * taxRatesList[v] / 100), 2) >= comboTax[1] - Tolerance && Math.Round((comboTax[0] * taxRatesList[v] / 100), 2) <= comboTax[1] + Tolerance)
                                        {
                                            // Several candidates can carry the same value. The one
                                            // nearest Total in straight-line distance is taken,
                                            // and Total itself is excluded.
                                            var subtotalAlt = subList.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == comboTax[0] && p != result.Total).ToList();
                                            result.SubTotal = NearestAlternative(result.Total, subtotalAlt, false);

                                            var taxtotalAlt = subList.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == comboTax[1]).ToList();
                                            result.TaxTotal = NearestAlternative(result.Total, taxtotalAlt, false);

                                            // Keeping the rate and both values tells the fallbacks
                                            // and SearchAllAmounts that a single-rate split was
                                            // confirmed.
                                            taxratePerc = taxRatesList[v];
                                            subTotal = comboTax[0];
                                            taxTotal = comboTax[1];
                                            break;
                                        }
                                    }
                                    // Leaves the subset loop once a rate has fitted; otherwise the
                                    // next two-element subset is tried.
                                    if (taxratePerc > 0)
                                        break;
                                }
                            }

                            // No two-element subset fitted a rate, so four-element subsets are
                            // treated as two net and tax pairs at different rates.
                            if (result.SubTotal == null)
                            {
                                foreach (var comboTax in bag)
                                {
                                    if (comboTax.Count == 4)
                                    {
                                        // For each rate, GetCombinationsOnPerc looks across all
                                        // candidates, not only the subset, for a net and tax pair
                                        // at that rate. With at most four database rates, v stays
                                        // within NetAmount1 to NetAmount4.
                                        for (int v = 1; v < taxRatesList.Count; v++)
                                        {
                                            var comboAmounts = GetCombinationsOnPerc(subList.Select(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture)).Distinct().ToList(), taxRatesList[v]);
                                            if (comboAmounts?.Any() ?? false)
                                            {
                                                // The first candidate with the matched value fills
                                                // NetAmount v and TaxAmount v. Such a candidate
                                                // exists because the pair was drawn from these same
                                                // candidates.
                                                result.GetType().GetProperty("NetAmount" + (v).ToString()).SetValue(result, subList.First(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == comboAmounts[0]));
                                                result.GetType().GetProperty("TaxAmount" + (v).ToString()).SetValue(result, subList.First(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == comboAmounts[1]));
                                                // Example: rates [0, 21, 9] and candidates holding
                                                // 100/21 and 50/4.5 give NetAmount1 100, TaxAmount1
                                                // 21, NetAmount2 50 and TaxAmount2 4.5, so subTotal
                                                // is 150 and taxTotal is 25.5.
                                                subTotal += comboAmounts[0];
                                                taxTotal += comboAmounts[1];
                                            }
                                        }

                                        // Both totals still zero means no rate found a pair for
                                        // this subset, so the next four-element subset is tried.
                                        if (taxTotal != 0 || subTotal != 0)
                                        {
                                            var subtotalAlt = subList.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == subTotal).ToList();
                                            result.SubTotal = NearestAlternative(result.Total, subtotalAlt, false);

                                            // Total minus the summed tax is the fallback subtotal.
                                            // Example: Total 175.50 and taxTotal 25.5 give 150,
                                            // and this value replaces the summed net amounts in
                                            // subTotal either way.
                                            decimal calcSubTotal = (decimal.Parse(result.Total.Value, CultureInfo.InvariantCulture) - taxTotal);

                                            if (result.SubTotal == null)
                                            {
                                                subtotalAlt = subList.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == calcSubTotal).ToList();
                                                result.SubTotal = NearestAlternative(result.Total, subtotalAlt, false);
                                            }

                                            subTotal = calcSubTotal;

                                            // check if we can find tax total based on subtotal as well.
                                            var taxtotalAlt = subList.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == taxTotal).ToList();
                                            // TaxTotal becomes the candidate equal to the summed
                                            // tax that lies nearest Total, or null when no printed
                                            // amount matches it.
                                            result.TaxTotal = NearestAlternative(result.Total, taxtotalAlt, false);
                                            // The first four-element subset that yields any pair
                                            // ends the search.
                                            break;
                                        }
                                    }
                                }

                                // if we did not find 2 or 4 combinations, try to find a combination that matches the VAT amounts expected. This will identify either the subtotal or taxtotal, dependening on the first amount in sublist, will then find another amount to match the other category
                                if (taxratePerc == 0 && bag.Any() && result.TaxTotal == null)
                                {
                                    // Reached when no rate was confirmed and TaxTotal is still
                                    // unset. The first two-element subset is then accepted as
                                    // subtotal and tax without any rate check.
                                    List<decimal>? combo = null;

                                    combo = bag.FirstOrDefault(p => p.Count == 2);

                                    if (combo != null)
                                    {
                                        var subtotalAlt = subList.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == combo[0]).ToList();
                                        result.SubTotal = NearestAlternative(result.Total, subtotalAlt, false);

                                        var taxtotalAlt = subList.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == combo[1]).ToList();
                                        result.TaxTotal = NearestAlternative(result.Total, taxtotalAlt, false);

                                        subTotal = combo[0];
                                        taxTotal = combo[1];
                                    }
                                }
                            }

                        }
                        else
                        {
                            // Commas are turned into dots before the set subtotal is parsed, and
                            // the loop ends at once because nothing is left to search.
                            subTotal = decimal.Parse(result.SubTotal.Value.Replace(",", "."), CultureInfo.InvariantCulture);
                            break;
                        }
                    }

                    // second round, go through list from the bottom up again, but look in the second tires of figures to identify total correctly some lines further down
                    BaseLocator addedSearch = Common.ObjectCopier.Clone(LocatorTaxRates as FormatLocator);
                    // The clone leaves the configured tax-rates locator's region untouched; for a
                    // ComboLocator link the clone is made as a ComboLocator.
                    if (LocatorTaxRates is ComboLocator)
                        addedSearch = Common.ObjectCopier.Clone(LocatorTaxRates as ComboLocator);
                    // The band starts 0.2 above the total's top, and its height is (Top + 0.2)
                    // times 100: with Top 0.80 that gives LocY 60 and Height 100. SearchablePages
                    // is the 1-based page, so PageIndex 0 becomes "1".
                    addedSearch.Region = new Common.Structures.Region { LocY = (result.Total.Line.Top - 0.2) * 100, Height = (result.Total.Line.Top + 0.2) * 100, SearchablePages = (result.Total.PageIndex + 1).ToString() };
                    // All rates printed in the band are kept, not only the first, because
                    // SearchAllAmounts matches each of them against the database rates.
                    var resultSearchAdd = addedSearch.Execute(null, files, processId, progress, ct, false, ".*", docProcess);

                    // search all amounts to identify the configuration of taxrates and netamounts to find the subtotal and taxtotal
                    SearchAllAmounts(files, result, taxRatesList, taxTotal, subTotal, subList, taxratePerc, resultSearchAdd);
                }
            }

            // evaluate core results and redistribute if necessary
            if (InvoiceLocatorType == InvoiceLocatorTypes.Advanced && !skipDynamicTotalAmount)
            {
                // An untrained SubTotal is picked again among all amounts with the same value: the
                // one nearest Total in straight-line distance, excluding any amount at Total's
                // exact left and top. If none remains, SubTotal becomes null.
                if (result.SubTotal != null && result.SubTotal.TrainingInitialTemplate == null)
                {
                    var lookForAmong = altAmounts.Where(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == decimal.Parse(result.SubTotal.Value.Replace(",", "."), CultureInfo.InvariantCulture));
                    result.SubTotal = NearestAlternative(result.Total, lookForAmong.Where(p => (p.Line.Left != result.Total.Line.Left) || !(p.Line.Top == result.Total.Line.Top)).ToList(), false);
                }

                // TaxTotal follows the same re-pick rule as SubTotal.
                if (result.TaxTotal != null && result.TaxTotal.TrainingInitialTemplate == null)
                {
                    var lookForAmong = altAmounts.Where(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == decimal.Parse(result.TaxTotal.Value.Replace(",", "."), CultureInfo.InvariantCulture));
                    result.TaxTotal = NearestAlternative(result.Total, lookForAmong.Where(p => (p.Line.Left != result.Total.Line.Left) || !(p.Line.Top == result.Total.Line.Top)).ToList(), false);
                }

                // SubTotal, TaxTotal, Total and NetAmount0 are replaced by ObjectCopier.Clone
                // results for the reason given on the loop below; a null value is skipped.
                if (result.SubTotal != null)
                    result.SubTotal = Common.ObjectCopier.Clone(result.SubTotal as Common.Structures.Alternative);

                if (result.TaxTotal != null)
                    result.TaxTotal = Common.ObjectCopier.Clone(result.TaxTotal as Common.Structures.Alternative);

                if (result.Total != null)
                    result.Total = Common.ObjectCopier.Clone(result.Total as Common.Structures.Alternative);

                if (result.NetAmount0 != null)
                    result.NetAmount0 = Common.ObjectCopier.Clone(result.NetAmount0 as Common.Structures.Alternative);

                // copy objects to new references to remove ProooleanProperty linking (otherwise the PropertyChanged events will fire during this method)
                for (int v = 1; v <= 4; v++)
                {
                    // Reflection walks NetAmount1 to 4, TaxAmount1 to 4 and TaxRate1 to 4, and
                    // clones only slots that hold a Common.Structures.Alternative; null slots and
                    // other IAlternative types are left as they are.
                    if (result.GetType().GetProperty("NetAmount" + (v).ToString()).GetValue(result) is Common.Structures.Alternative)
                        result.GetType().GetProperty("NetAmount" + (v).ToString()).SetValue(result, Common.ObjectCopier.Clone(result.GetType().GetProperty("NetAmount" + (v).ToString()).GetValue(result) as Common.Structures.Alternative));

                    if (result.GetType().GetProperty("TaxAmount" + (v).ToString()).GetValue(result) is Common.Structures.Alternative)
                        result.GetType().GetProperty("TaxAmount" + (v).ToString()).SetValue(result, Common.ObjectCopier.Clone(result.GetType().GetProperty("TaxAmount" + (v).ToString()).GetValue(result) as Common.Structures.Alternative));

                    if (result.GetType().GetProperty("TaxRate" + (v).ToString()).GetValue(result) is Common.Structures.Alternative)
                        result.GetType().GetProperty("TaxRate" + (v).ToString()).SetValue(result, Common.ObjectCopier.Clone(result.GetType().GetProperty("TaxRate" + (v).ToString()).GetValue(result) as Common.Structures.Alternative));
                }
            }

            // Search for all amount types based on total result
            if (result.Total != null)
            {
                // Runs whenever a Total exists, in any mode. The amounts locator runs again, and
                // the first alternative whose text contains a minus sign and whose absolute value
                // equals the total becomes InvoiceType. Example: Total 121.00 and an amount
                // "-121,00" match.
                decimal total = decimal.Parse(result.Total.Value.Replace(",", "."), CultureInfo.InvariantCulture);

                // find negative total amount to identify creditnote
                var altAmounts2 = LocatorAmounts.Execute(null, files, processId, progress, ct, false, ".*", docProcess);
                result.InvoiceType = altAmounts2.FirstOrDefault(p => p.Value.Contains("-") && decimal.Parse(p.Value.Replace(",", ".").Replace("-", ""), CultureInfo.InvariantCulture) == total);
            }

            if (result.InvoiceType == null)
                result.InvoiceType = LocatorCreditNote.Execute(null, files, processId, progress, ct, false, ".*", docProcess).FirstOrDefault();

            // A hit from either check is relabelled with IndicatorCreditNote, and its original
            // text is discarded. No hit yields a new alternative holding IndicatorInvoice. The
            // defaults are "C" and "I".
            if (result.InvoiceType == null)
                result.InvoiceType = new Common.Structures.Alternative { Value = IndicatorInvoice };
            else
                result.InvoiceType.Value = IndicatorCreditNote;

            // Currency searches run on a clone, so the region changes below do not reach the
            // configured currency locator. The link must be a ComboLocator or a FormatLocator for
            // those searches to have an object.
            BaseLocator currencyLocator = null;

            // Check if the currency locator is of a ComboLocator type
            if (LocatorCurrency is ComboLocator)
                currencyLocator = Common.ObjectCopier.Clone(LocatorCurrency as ComboLocator);

            // Normal locator
            if (LocatorCurrency is FormatLocator)
                currencyLocator = Common.ObjectCopier.Clone(LocatorCurrency as FormatLocator);

            // A currency found by the trained zone is searched again inside exactly its own line
            // box. A hit replaces it and no hit keeps it, and the template tag is copied back so
            // the value still counts as trained.
            if (result.Currency != null)
            {
                string tmpTrainingInitialTemplate = result.Currency.TrainingInitialTemplate;

                // The line coordinates, scaled by 100, become the region. Example: Left 0.70, Top
                // 0.05, Width 0.08 and Height 0.02 give LocX 70, LocY 5, Width 8 and Height 2 on
                // the found page.
                currencyLocator.Region = new Common.Structures.Region { LocY = result.Currency.Line.Top * 100, Height = result.Currency.Line.Height * 100, LocX = result.Currency.Line.Left * 100, Width = result.Currency.Line.Width * 100, SearchablePages = (result.Currency.PageIndex + 1).ToString() };
                result.Currency = currencyLocator.Execute(null, files, processId, progress, ct, false, ".*", docProcess).FirstOrDefault() ?? result.Currency;
                result.Currency.TrainingInitialTemplate = tmpTrainingInitialTemplate;
            }

            if (result.Currency == null && result.Total != null)
            {
                // Otherwise the band starts 0.1 above the total's top, clamped at 0, is 20 high,
                // and spans LocX 5 with Width 95 on the total's page: Top 0.75 gives LocY 65 and
                // Top 0.05 gives 0. The hit on the total's line nearest its left edge is taken,
                // else the nearest hit overall.
                currencyLocator.Region = new Common.Structures.Region { LocY = Math.Max(result.Total.Line.Top - 0.1, 0) * 100, Height = 20, LocX = 5, Width = 95, SearchablePages = (result.Total.PageIndex + 1).ToString() };
                result.Currency = NearestAlternative(result.Total, currencyLocator.Execute(null, files, processId, progress, ct, false, ".*", docProcess), true);
            }

            if (result.Currency == null && !string.IsNullOrWhiteSpace(CurrencyDefault))
            {
                result.Currency = new Common.Structures.Alternative { Value = CurrencyDefault };
            }

            // The return value is always null; the extracted values are available only through
            // Results.
            return null;
        }

        /// <summary>
        /// Fills per-rate slots from the rates printed near the total. For each printed rate that
        /// is also a database rate, it finds a net and tax pair among the candidates; it then
        /// reconciles the summed slots against subTotal and taxTotal, and finally fills a single
        /// slot when none was filled. Most assignments first check that the slot is not a
        /// template-tagged Alternative.
        /// </summary>
        public void SearchAllAmounts(List<WorkflowDocument> files, InvoiceLocatorResult result, List<decimal> taxRates, decimal taxTotal, decimal subTotal, List<IAlternative> altSubTotals, decimal singleTaxRate, List<IAlternative> altTaxRates)
        {
            // Keeps only printed rates whose value is one of the database rates; decimal equality
            // ignores trailing zeros, so "21,00" matches 21. For each match the last alternative
            // with that value is added, so repeats of one rate become the same object, and
            // Distinct then drops the repeated entries.
            List<IAlternative> temp = new List<IAlternative>();
            foreach (IAlternative tax in altTaxRates)
            {
                decimal perc = decimal.Parse(tax.Value.Replace(",", "."), CultureInfo.InvariantCulture);
                // The leading zero in taxRates lets a printed rate of 0 pass this test too.
                if (taxRates.Contains(perc))
                    temp.Add(altTaxRates.Last(p => perc == decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture)));
            }

            altTaxRates = temp.Distinct().ToList();

            // No printed rate matched, so a single rate confirmed by Execute becomes a new
            // alternative placed on SubTotal's line. Its text comes from decimal.ToString in the
            // current culture, and the later comma-to-dot parsing reads it either way.
            if (!altTaxRates.Any())
            {
                if (singleTaxRate != 0)
                    altTaxRates.Add(new Common.Structures.Alternative { Value = singleTaxRate.ToString(), Line = result.SubTotal?.Line });
            }

            int max = altTaxRates.Count;

            for (int j = 0; j < max; j++)
            {
                // Each rate looks for its net and tax pair over all distinct candidate values.
                // Null means no pair fits that rate, and the rate is skipped.
                var comboTax = GetCombinationsOnPerc(altSubTotals.Select(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture)).Distinct().ToList(), decimal.Parse(altTaxRates[j].Value.Replace(",", "."), CultureInfo.InvariantCulture));

                if (comboTax != null)
                {
                    // Rate text that starts with "0" is handled as the zero rate. The candidate
                    // equal to the larger value of the pair, nearest the rate and on its own line
                    // first, becomes NetAmount0.
                    if (altTaxRates[j].Value.StartsWith("0"))
                    {
                        var subtotalAlt = altSubTotals.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == comboTax[0]).ToList();
                        result.NetAmount0 = NearestAlternative(altTaxRates[j], subtotalAlt, true);
                    }
                    else
                    {
                        // Thanks to the leading zero, the position in taxRates is the slot number,
                        // 1 to 4.
                        int index = taxRates.IndexOf(decimal.Parse(altTaxRates[j].Value.Replace(",", "."), CultureInfo.InvariantCulture));
                        // The rate text is rewritten with three significant digits, so 21.00
                        // becomes "21" and 7.50 becomes "7.5". This changes the alternative object
                        // itself, which is then stored in the TaxRate slot.
                        altTaxRates[j].Value = decimal.Parse(altTaxRates[j].Value.Replace(",", "."), CultureInfo.InvariantCulture).ToString("G3");

                        // This rule holds for every slot from here on: a slot is replaced unless
                        // it already holds a Common.Structures.Alternative tagged with a
                        // TrainingInitialTemplate.
                        if (!(result.GetType().GetProperty(("TaxRate" + index.ToString())).GetValue(result) is Common.Structures.Alternative)
                            || (result.GetType().GetProperty(("TaxRate" + index.ToString())).GetValue(result) is Common.Structures.Alternative) && (result.GetType().GetProperty(("TaxRate" + index.ToString())).GetValue(result) as Common.Structures.Alternative)?.TrainingInitialTemplate == null)
                            result.GetType().GetProperty(("TaxRate" + index.ToString())).SetValue(result, altTaxRates[j]);

                        if (!(result.GetType().GetProperty(("NetAmount" + index.ToString())).GetValue(result) is Common.Structures.Alternative) ||
                                (result.GetType().GetProperty(("NetAmount" + index.ToString())).GetValue(result) is Common.Structures.Alternative && (result.GetType().GetProperty(("NetAmount" + index.ToString())).GetValue(result) as Common.Structures.Alternative)?.TrainingInitialTemplate == null))
                        {
                            // Net candidates exclude the SubTotal object, and the one nearest the
                            // rate, on the rate's own line first, is taken. When no other
                            // candidate has the value, SubTotal itself fills the slot, as on a
                            // single-rate invoice whose only net amount is the subtotal.
                            var subtotalAlt = altSubTotals.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == comboTax[0] && p != result.SubTotal).ToList();
                            var result2 = NearestAlternative(altTaxRates[j], subtotalAlt, true);
                            result.GetType().GetProperty(("NetAmount" + index.ToString())).SetValue(result, result2 ?? result.SubTotal);
                        }

                        if (!(result.GetType().GetProperty(("TaxAmount" + index.ToString())).GetValue(result) is Common.Structures.Alternative) ||
                        (result.GetType().GetProperty(("TaxAmount" + index.ToString())).GetValue(result) is Common.Structures.Alternative && (result.GetType().GetProperty(("TaxAmount" + index.ToString())).GetValue(result) as Common.Structures.Alternative)?.TrainingInitialTemplate == null))
                        {
                            // The tax amount follows the same rule, with TaxTotal as both the
                            // exclusion and the fallback.
                            var taxtotalAlt = altSubTotals.Where(p => decimal.Parse(p.Value, CultureInfo.InvariantCulture) == comboTax[1] && p != result.TaxTotal).ToList();
                            var result2 = NearestAlternative(altTaxRates[j], taxtotalAlt, true);
                            result.GetType().GetProperty(("TaxAmount" + index.ToString())).SetValue(result, result2 ?? result.TaxTotal);
                        }
                    }
                }
            }

            // Reconciliation needs a SubTotal. The slot sums below skip values equal to the
            // prevent marker, compared case-insensitively.
            if (result.SubTotal != null)
            {
                decimal calcSub = 0;
                decimal calcTax = 0;

                for (int i = 1; i <= 4; i++)
                {
                    if (result.GetType().GetProperty(("NetAmount" + i.ToString())).GetValue(result) is Common.Structures.Alternative && !(result.GetType().GetProperty(("NetAmount" + i.ToString())).GetValue(result) as Common.Structures.Alternative).Value.Equals(ExtractionResult.PreventExtractionString, StringComparison.OrdinalIgnoreCase))
                        calcSub += decimal.Parse((result.GetType().GetProperty(("NetAmount" + i.ToString())).GetValue(result) as Common.Structures.Alternative).Value.Replace(",", "."), CultureInfo.InvariantCulture);

                    if (result.GetType().GetProperty(("TaxAmount" + i.ToString())).GetValue(result) is Common.Structures.Alternative && !(result.GetType().GetProperty(("TaxAmount" + i.ToString())).GetValue(result) as Common.Structures.Alternative).Value.Equals(ExtractionResult.PreventExtractionString, StringComparison.OrdinalIgnoreCase))
                        calcTax += decimal.Parse((result.GetType().GetProperty(("TaxAmount" + i.ToString())).GetValue(result) as Common.Structures.Alternative).Value.Replace(",", "."), CultureInfo.InvariantCulture);
                }

                // Amounts not yet explained by the slots. Example: subTotal 150 with NetAmount1
                // 100 leaves subDiff 50, and taxTotal 25.5 with TaxAmount1 21 leaves taxDiff 4.5.
                decimal subDiff = subTotal - calcSub;
                decimal taxDiff = taxTotal - calcTax;

                // Without a TaxTotal, a positive leftover net is taken as zero-rated: the first
                // candidate equal to it becomes NetAmount0, unless NetAmount0 is trained.
                if (result.TaxTotal == null)
                {
                    if (subDiff > 0)
                    {
                        var result3 = altSubTotals.FirstOrDefault(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == subDiff);
                        if (result3 != null)
                        {
                            if (result.NetAmount0?.TrainingInitialTemplate == null)
                                result.NetAmount0 = result3;
                        }
                    }
                }
                else
                {
                    if (subDiff > 0)
                    {
                        if (taxDiff > 0)
                        {
                            // Continuing the example with rates [0, 21, 9]: 50 times 21 / 100 is
                            // 10.5, which does not fit, while 50 times 9 / 100 is 4.5, within
                            // Tolerance of taxDiff, so slot 2 gets 50 and 4.5. This comparison
                            // applies no rounding, and every fitting rate is assigned.
                            for (int v = 1; v < taxRates.Count; v++)
                            {
                                if (subDiff * taxRates[v] / 100 >= taxDiff - Tolerance && subDiff * taxRates[v] / 100 <= taxDiff + Tolerance)
                                {
                                    // The preferred net candidate equals subDiff and differs from
                                    // SubTotal in both left and top. Failing that, any equal
                                    // candidate other than the SubTotal object is taken; failing
                                    // both, the slot is set to null.
                                    if (!(result.GetType().GetProperty(("NetAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative)
                                        || (result.GetType().GetProperty(("NetAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative) && (result.GetType().GetProperty(("NetAmount" + v.ToString())).GetValue(result) as Common.Structures.Alternative)?.TrainingInitialTemplate == null)
                                        result.GetType().GetProperty(("NetAmount" + v.ToString())).SetValue(result, altSubTotals.FirstOrDefault(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == subDiff && (p.Line.Left != result.SubTotal.Line.Left) && !(p.Line.Top == result.SubTotal.Line.Top)) ?? altSubTotals.FirstOrDefault(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == subDiff && p != result.SubTotal));

                                    // The tax candidate is chosen the same way relative to
                                    // TaxTotal, but the fallback does not exclude the TaxTotal
                                    // object itself.
                                    if (!(result.GetType().GetProperty(("TaxAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative)
                                        || (result.GetType().GetProperty(("TaxAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative) && (result.GetType().GetProperty(("TaxAmount" + v.ToString())).GetValue(result) as Common.Structures.Alternative)?.TrainingInitialTemplate == null)
                                        result.GetType().GetProperty(("TaxAmount" + v.ToString())).SetValue(result, altSubTotals.FirstOrDefault(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == taxDiff && (p.Line.Left != result.TaxTotal.Line.Left) && !(p.Line.Top == result.TaxTotal.Line.Top)) ?? altSubTotals.FirstOrDefault(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == taxDiff));
                                }
                            }
                        }
                        else
                        {
                            // A leftover net with no leftover tax is treated as zero-rated and
                            // goes to NetAmount0, unless that slot is trained.
                            if (result.NetAmount0?.TrainingInitialTemplate == null)
                            {
                                var lookForIn = altSubTotals.Where(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == subDiff).ToList();
                                // Defaults to the first equal candidate, then changes to the one
                                // nearest the first filled of NetAmount1, 2 or 3, on the same line
                                // first.
                                result.NetAmount0 = lookForIn.FirstOrDefault();

                                // Look for the subtotal on the right from the total
                                if (result.NetAmount1 != null)
                                    result.NetAmount0 = NearestAlternative(result.NetAmount1, lookForIn, true);
                                else if (result.NetAmount2 != null)
                                    result.NetAmount0 = NearestAlternative(result.NetAmount2, lookForIn, true);
                                else if (result.NetAmount3 != null)
                                    result.NetAmount0 = NearestAlternative(result.NetAmount3, lookForIn, true);
                            }
                        }
                    }
                }
            }

            // Last resort, used when no net slot holds anything after all the steps above.
            if (result.Total != null && result.NetAmount0 == null && result.NetAmount1 == null && result.NetAmount2 == null && result.NetAmount3 == null && result.NetAmount4 == null)
            {
                if (result.TaxTotal != null)
                {
                    for (int v = 1; v < taxRates.Count; v++)
                    {
                        // With a TaxTotal, the whole subtotal and tax go to the rate where
                        // subTotal times rate / 100 lies within Tolerance of taxTotal. Example:
                        // subTotal 100, taxTotal 21 and rates [0, 21] fill slot 1 with the
                        // candidates equal to 100 and 21.
                        if (subTotal * taxRates[v] / 100 >= taxTotal - Tolerance && subTotal * taxRates[v] / 100 <= taxTotal + Tolerance)
                        {
                            if (!(result.GetType().GetProperty(("NetAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative) ||
                                (result.GetType().GetProperty(("NetAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative && (result.GetType().GetProperty(("NetAmount" + v.ToString())).GetValue(result) as Common.Structures.Alternative)?.TrainingInitialTemplate == null))
                                result.GetType().GetProperty(("NetAmount" + v.ToString())).SetValue(result, altSubTotals.FirstOrDefault(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == subTotal));

                            if (!(result.GetType().GetProperty(("TaxAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative) ||
                                (result.GetType().GetProperty(("TaxAmount" + v.ToString())).GetValue(result) is Common.Structures.Alternative && (result.GetType().GetProperty(("TaxAmount" + v.ToString())).GetValue(result) as Common.Structures.Alternative)?.TrainingInitialTemplate == null))
                                result.GetType().GetProperty(("TaxAmount" + v.ToString())).SetValue(result, altSubTotals.FirstOrDefault(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == taxTotal));
                        }
                    }
                }
                else
                {
                    // Without a TaxTotal the invoice is treated as zero-rated. An amount equal to
                    // Total that is not at Total's own position, nearest it on its line first,
                    // becomes NetAmount0, and Total itself is used when there is none.
                    if (result.NetAmount0?.TrainingInitialTemplate == null)
                    {
                        var lookForIn = altSubTotals.Where(p => decimal.Parse(p.Value.Replace(",", "."), CultureInfo.InvariantCulture) == decimal.Parse(result.Total.Value.Replace(",", "."), CultureInfo.InvariantCulture)).ToList();
                        result.NetAmount0 = NearestAlternative(result.Total, lookForIn.Where(p => (p.Line.Left != result.Total.Line.Left) || !(p.Line.Top == result.Total.Line.Top)).ToList(), true);
                        if (result.NetAmount0 == null)
                            result.NetAmount0 = result.Total;
                    }
                }
            }
        }

        /// <summary>
        /// Moves each pair of net and tax amount to the position of the tax rate they match
        /// </summary>
        /// <param name="result">The invoice result to rearrange</param>
        /// <param name="taxRates">The available tax rates</param>
        private void RedirectAmounts(InvoiceLocatorResult result, List<decimal> taxRates)
        {
            // Pairs are collected into a new result, so a pair that moves cannot overwrite a pair
            // still waiting to be read from the original slots.
            InvoiceLocatorResult redirected = new InvoiceLocatorResult();

            // Only pairs whose two values are both present and positive are considered. A slot
            // missing either value is not copied to the new result.
            for (int i = 1; i <= 4; i++)
            {
                var netAmount = result.GetType().GetProperty("NetAmount" + i.ToString()).GetValue(result) as Common.Structures.Alternative;
                if (netAmount == null)
                    continue;

                var taxAmount = result.GetType().GetProperty("TaxAmount" + i.ToString()).GetValue(result) as Common.Structures.Alternative;
                if (taxAmount == null)
                    continue;

                decimal net = decimal.Parse(netAmount.Value.Replace(",", "."), CultureInfo.InvariantCulture);
                decimal tax = decimal.Parse(taxAmount.Value.Replace(",", "."), CultureInfo.InvariantCulture);

                if (net <= 0 || tax <= 0)
                    continue;

                bool found = false;
                for (int v = 1; v < taxRates.Count; v++)
                {
                    // Example with rates [0, 21, 9]: net 50 and tax 4.5 in slot 1 give 10.50 at
                    // rate 21, which does not fit, and 4.50 at rate 9, which fits, so the pair
                    // moves to slot 2.
                    decimal calcTax = Math.Round(net * taxRates[v] / 100, 2);
                    if (calcTax >= tax - Tolerance && calcTax <= tax + Tolerance)
                    {
                        // A pair that moves records the Ids of the fields it came from in
                        // TrainingInitialFieldId; a pair already in the right slot gets no such
                        // tag.
                        if (v != i)
                        {
                            string netName = "NetAmount" + i.ToString();
                            string taxName = "TaxAmount" + i.ToString();
                            netAmount.TrainingInitialFieldId = Fields.First(p => p.Name.Equals(netName)).Id;
                            taxAmount.TrainingInitialFieldId = Fields.First(p => p.Name.Equals(taxName)).Id;
                        }

                        redirected.GetType().GetProperty("NetAmount" + v.ToString()).SetValue(redirected, netAmount);
                        redirected.GetType().GetProperty("TaxAmount" + v.ToString()).SetValue(redirected, taxAmount);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    redirected.GetType().GetProperty("NetAmount" + i.ToString()).SetValue(redirected, netAmount);
                    redirected.GetType().GetProperty("TaxAmount" + i.ToString()).SetValue(redirected, taxAmount);
                }
            }

            // All four slots are overwritten from the new result, so every slot left empty there,
            // including the source slot of a moved pair, ends up null.
            for (int v = 1; v <= 4; v++)
            {
                var netAmount = redirected.GetType().GetProperty("NetAmount" + v.ToString()).GetValue(redirected) as Common.Structures.Alternative;
                var taxAmount = redirected.GetType().GetProperty("TaxAmount" + v.ToString()).GetValue(redirected) as Common.Structures.Alternative;
                result.GetType().GetProperty("NetAmount" + v.ToString()).SetValue(result, netAmount);
                result.GetType().GetProperty("TaxAmount" + v.ToString()).SetValue(result, taxAmount);
            }
        }

        /// <summary>
        /// Gets the locator value.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>A value from the result set</returns>
        private IAlternative GetFieldValue(string fieldName)
        {
            // Reads the first collected result of the named field. Fields.First throws when no
            // field has this exact, case-sensitive name.
            var res = Fields.First(p => p.Name.Equals(fieldName)).Results.FirstOrDefault();

            if (res != null && !string.IsNullOrWhiteSpace(res.Value))
                return res;

            // A missing or blank result is returned as an alternative with value "0", never as
            // null.
            return new Common.Structures.Alternative { Value = "0" };
        }

        /// <summary>
        /// If duplicates, this will identify the most "similar" one to srcPt on the same horizontal lines (if possible)
        /// </summary>
        /// <param name="srcPt"></param>
        /// <param name="lookIn"></param>
        /// <param name="horizontalFirst"></param>
        /// <returns></returns>
        private IAlternative NearestAlternative(IAlternative srcPt, List<IAlternative> lookIn, bool horizontalFirst)
        {
            // A null or empty candidate list gives null.
            if (lookIn == null || !lookIn.Any())
                return null;

            // A single candidate, or a source without a line, returns the first candidate without
            // any distance check.
            if (lookIn.Count == 1 || srcPt.Line == null)
                return lookIn.First();

            if (horizontalFirst)
            {
                // Check if there is alternatives within the same horizontal space, and then find the one most in line with expected
                var sameLine = lookIn.Where(p => p.Line.Top >= (srcPt.Line.Top - 0.01) && p.Line.Top <= (srcPt.Line.Top + 0.01)).ToList();
                // With horizontalFirst, candidates whose top is within 0.01 of the source's top
                // count as the same line, and the smallest left offset wins, with ties keeping the
                // earlier one. Example: from left 0.70, top 0.80, the candidates (0.50, 0.805) and
                // (0.72, 0.60) leave only the first on the line, so it wins even though the second
                // is closer horizontally.
                IAlternative sameLineResult = null;
                if (sameLine.Any())
                {
                    foreach (var item in sameLine)
                    {
                        if (sameLineResult == null || Math.Abs((item.Line.Left - srcPt.Line.Left)) < Math.Abs((sameLineResult.Line.Left - srcPt.Line.Left)))
                            sameLineResult = item;
                    }
                }

                if (sameLineResult != null)
                    return sameLineResult;
            }

            // Otherwise the smallest squared distance over left and top wins. The starting 20000
            // never decides anything because the first candidate is always taken, and ties keep
            // the earlier candidate. Example: from (0.70, 0.80), the candidates (0.50, 0.80) and
            // (0.70, 0.60) both give 0.04, so the first listed wins.
            double diff = 20000;
            IAlternative res = null;

            for (int i = 0; i < lookIn.Count; i++)
            {
                double calcDiff = Math.Pow((srcPt.Line.Left - lookIn[i].Line.Left), 2) + Math.Pow((srcPt.Line.Top - lookIn[i].Line.Top), 2);

                if (res == null || diff > calcDiff)
                {
                    diff = calcDiff;
                    res = lookIn[i];
                }
            }

            return res;
        }

        /// <summary>
        /// Finds the taxrate percentage used, from the list of taxrates available
        /// </summary>
        /// <param name="files"></param>
        /// <param name="processId"></param>
        /// <param name="progress"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        private List<decimal>? LoadCountryTaxRates(List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, IDocumentProcess docProcess)
        {
            // Declared outside the try so the catch can put it in the message. It is still empty
            // when the failure happens before a code is found.
            string countryCode = "";

            try
            {
                // load the datalist if not already loaded
                TaxRatesDatabase.LoadDataList();
                var data = files.First();
                // The country locator's first value wins. An unlinked locator or no hit leaves the
                // code null.
                countryCode = LocatorCountry?.Execute(null, files, processId, progress, ct, false, ".*", docProcess).FirstOrDefault()?.Value;

                // Otherwise the FieldCountry extraction field of the first document is read,
                // matched case-insensitively on name, and cut to its first two characters in upper
                // case, so "abc" becomes "AB". A one-character value is used as it is.
                if (String.IsNullOrWhiteSpace(countryCode) && !String.IsNullOrWhiteSpace(FieldCountry))
                {
                    countryCode = data.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(FieldCountry, StringComparison.InvariantCultureIgnoreCase))?.Value;
                    if (countryCode != null && countryCode.Length >= 2)
                        countryCode = countryCode.Substring(0, 2).ToUpper();
                }

                LocalDbData? countryRates = null;

                // Rows are matched on the SearchValue of their first column, ignoring case.
                if (!String.IsNullOrWhiteSpace(countryCode))
                    countryRates = TaxRatesDatabase.DataList.FirstOrDefault(p => p.Fields[0].SearchValue.Equals(countryCode, StringComparison.InvariantCultureIgnoreCase));

                if (countryRates == null)
                {
                    // With no code or no matching row, the first row is used. An empty database
                    // leaves countryRates null, so the Fields access below throws, and the catch
                    // reports it as a country error.
                    countryRates = TaxRatesDatabase.DataList.FirstOrDefault();
                }

                List<decimal> temp = new List<decimal>();

                // Columns 1 to 4 hold the rates. A column counts only when its SearchValue is
                // non-blank, but the number is parsed from its Key, with commas read as dots. A
                // row with rates in columns 1 and 2 only yields two rates.
                for (int v = 1; v <= 4; v++)
                {
                    if (!string.IsNullOrWhiteSpace(countryRates.Fields[v].SearchValue))
                        temp.Add(decimal.Parse(countryRates.Fields[v].Key.Replace(",", "."), CultureInfo.InvariantCulture));
                }

                return temp;
            }
            catch (Exception ex)
            {
                // Every failure, including a missing database or a bad number, is rethrown as a
                // plain Exception carrying only the original message; the original exception is
                // not attached.
                throw new Exception("Error loading taxrates for countrycode '" + countryCode + "'. Message: " + ex.Message);
            }
        }
        /// <summary>
        /// Brute-force subset sum over the given amounts: every non-empty subset of up to 20 values
        /// is tried against total within Tolerance, and each match is returned sorted in descending
        /// order. An empty list gives an empty bag.
        /// </summary>
        private List<List<decimal>> GetCombinationsOnSum(List<decimal> list, decimal total)
        {
            List<List<decimal>> bag = new List<List<decimal>>();

            List<decimal> temp = new List<decimal>();

            // The total's own value is removed so it cannot match itself. Remove drops only the
            // first occurrence.
            list.Remove(total);
            int count = list.Count;

            // Only the last 20 values in list order are kept, which caps the work at 2^20 - 1 =
            // 1,048,575 subsets. With 25 values, the first 5 are dropped.
            if (count > 20)
                list = list.Skip(count - 20).Take(20).ToList();

            double Combinations = Math.Pow(2, list.Count);

            for (var i = 1; i <= Combinations - 1; i++)
            {
                decimal sum = 0;
                temp.Clear();

                // The bit string is padded to the list length and read left to right, so its first
                // character selects list[0]. Example: three values and i = 6 give "110", which
                // selects list[0] and list[1].
                var seq = Convert.ToString(i, 2).PadLeft(list.Count, '0');

                for (var j = 0; j < seq.Length; j++)
                {
                    if (seq[j] == '1')
                    {
                        temp.Add(list[j]);
                        sum += list[j];

                        // The running sum is checked after each added value. On a match, the
                        // subset so far is recorded and a new temp list starts, while sum keeps
                        // counting. Example: [100, 21, 50] with total 121 records [100, 21] from
                        // mask "110" and again from "111", so a bag can hold the same subset more
                        // than once.
                        if (sum >= total - Tolerance && sum <= total + Tolerance)
                        {
                            var resTemp = temp.OrderByDescending(p => p).ToList();
                            bag.Add(resTemp);

                            temp = new List<decimal>();
                        }
                    }
                }
            }

            return bag;
        }

        /// <summary>
        /// Finds the first pair of distinct nonzero values where the larger times perc / 100,
        /// rounded to 2 places, lies within Tolerance of the smaller, and returns [larger,
        /// smaller]. Returns null when no pair fits.
        /// </summary>
        private List<decimal>? GetCombinationsOnPerc(List<decimal> list, decimal perc)
        {
            // The cross join yields each pair once, with left as the smaller value. The outer
            // value follows list order, so pairs built on earlier values are tested first.
            var pairs = from left in list
                        from right in list
                        where right > left && left != 0 && right != 0
                        select new { left, right };

            foreach (var ag in pairs.ToArray())
            {
                if (ag.left > ag.right && Math.Round((ag.left * perc / 100), 2) >= ag.right - Tolerance && Math.Round((ag.left * perc / 100), 2) <= ag.right + Tolerance)
                    return new List<decimal> { ag.left, ag.right };

                // Example: list [21, 100, 50, 4.5] with perc 21: the first pair (21, 100) gives
                // 100 times 21 / 100 = 21.00, which fits, so [100, 21] is returned.
                if (ag.right > ag.left && Math.Round((ag.right * perc / 100), 2) >= ag.left - Tolerance && Math.Round((ag.right * perc / 100), 2) <= ag.left + Tolerance)
                    return new List<decimal> { ag.right, ag.left };
            }

            return null;
        }

        /// <summary>
        /// Save the current locator into a XML object
        /// </summary>
        /// <param name="xml">The XML object to attach the locator to.</param>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Base settings are written first, and these elements are appended to the same parent.
            // LoadFromXml reads them back by the same element names, so the names must match on
            // both sides.
            XmlElement xeParent = base.SaveToXml(xml);

            XmlElement subElement = xml.CreateElement("MarginX");
            subElement.InnerText = MarginX.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("MarginY");
            subElement.InnerText = MarginY.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("MinChangedCounter");
            subElement.InnerText = MinChangedCounter.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("InvoiceLocatorType");
            // Stored as the enum's integer value.
            subElement.InnerText = ((int)InvoiceLocatorType).ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("IndicatorInvoice");
            subElement.InnerText = IndicatorInvoice;
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("IndicatorCreditNote");
            subElement.InnerText = IndicatorCreditNote;
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("CurrencyDefault");
            subElement.InnerText = CurrencyDefault;
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("Tolerance");
            // decimal.ToString uses the current culture, so the decimal separator written depends
            // on the culture of the running thread.
            subElement.InnerText = Tolerance.ToString();
            xeParent.AppendChild(subElement);

            #region Locators
            subElement = xml.CreateElement("LocatorTemplateId");
            // Only Guids are written here for the child locators and the database, not the linked
            // objects.
            subElement.InnerText = LocatorTemplateId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("FieldTemplateId");
            subElement.InnerText = FieldTemplateId;
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("FieldCountry");
            subElement.InnerText = FieldCountry;
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorAmountsId");
            subElement.InnerText = LocatorAmountsId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorTotalAmountId");
            subElement.InnerText = LocatorTotalAmountId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorInvoiceNumberId");
            subElement.InnerText = LocatorInvoiceNumberId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorInvoiceDateId");
            subElement.InnerText = LocatorInvoiceDateId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorTaxRatesId");
            subElement.InnerText = LocatorTaxRatesId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorCreditNoteId");
            subElement.InnerText = LocatorCreditNoteId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorCurrencyId");
            subElement.InnerText = LocatorCurrencyId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("LocatorCountryId");
            subElement.InnerText = LocatorCountryId.ToString();
            xeParent.AppendChild(subElement);
            #endregion

            subElement = xml.CreateElement("TrainingActivated");
            subElement.InnerText = TrainingActivated.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("TaxRatesDatabaseId");
            subElement.InnerText = TaxRatesDatabaseId.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainTotal");
            subElement.InnerText = AutoTrainTotal.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainSubTotal");
            subElement.InnerText = AutoTrainSubTotal.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainTaxTotal");
            subElement.InnerText = AutoTrainTaxTotal.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainCurrency");
            subElement.InnerText = AutoTrainCurrency.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainNetAmounts");
            subElement.InnerText = AutoTrainNetAmounts.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainTaxAmounts");
            subElement.InnerText = AutoTrainTaxAmounts.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainInvoiceDate");
            subElement.InnerText = AutoTrainInvoiceDate.ToString();
            xeParent.AppendChild(subElement);

            subElement = xml.CreateElement("AutoTrainInvoiceNumber");
            subElement.InnerText = AutoTrainInvoiceNumber.ToString();
            xeParent.AppendChild(subElement);

            return xeParent;
        }

        /// <summary>
        /// Load the locator from a given XML object.
        /// </summary>
        /// <param name="xnMain">The XML object containing the locator.</param>
        /// <param name="optional">Mark if the loading of the settings should fail if settings are missing. If True, defaults are commonly loaded.</param>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base settings load first, in the same order SaveToXml writes them.
            base.LoadFromXml(xnMain, optional);

            MarginX = Common.SettingsLoader.LoadInteger(xnMain, "MarginX", optional);
            MarginY = Common.SettingsLoader.LoadInteger(xnMain, "MarginY", optional);
            MinChangedCounter = Common.SettingsLoader.LoadInteger(xnMain, "MinChangedCounter", optional);

            // Any integer is cast to the enum, and a value that names no member simply fails the
            // Advanced checks.
            InvoiceLocatorType = (InvoiceLocatorTypes)Common.SettingsLoader.LoadInteger(xnMain, "InvoiceLocatorType", optional);

            IndicatorCreditNote = Common.SettingsLoader.LoadString(xnMain, "IndicatorCreditNote", optional);
            IndicatorInvoice = Common.SettingsLoader.LoadString(xnMain, "IndicatorInvoice", optional);
            CurrencyDefault = Common.SettingsLoader.LoadString(xnMain, "CurrencyDefault", optional);

            Tolerance = Common.SettingsLoader.LoadDecimal(xnMain, "Tolerance", optional);

            #region Locators
            // These setters ignore Guid.Empty, so an empty id loaded here keeps whatever link the
            // instance already had.
            LocatorTemplateId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorTemplateId", optional);
            LocatorAmountsId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorAmountsId", optional);
            LocatorTotalAmountId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorTotalAmountId", optional);
            LocatorInvoiceNumberId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorInvoiceNumberId", optional);
            LocatorInvoiceDateId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorInvoiceDateId", optional);
            LocatorTaxRatesId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorTaxRatesId", optional);
            LocatorCreditNoteId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorCreditNoteId", optional);
            LocatorCurrencyId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorCurrencyId", optional);
            LocatorCountryId = Common.SettingsLoader.LoadGuid(xnMain, "LocatorCountryId", optional);

            FieldTemplateId = Common.SettingsLoader.LoadString(xnMain, "FieldTemplateId", optional);
            FieldCountry = Common.SettingsLoader.LoadString(xnMain, "FieldCountry", optional);
            #endregion

            #region ConfigurationData
            TaxRatesDatabaseId = Common.SettingsLoader.LoadGuid(xnMain, "TaxRatesDatabaseId", optional);

            TrainingActivated = Common.SettingsLoader.LoadBoolean(xnMain, "TrainingActivated", optional);

            AutoTrainTotal = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainTotal", optional);
            AutoTrainSubTotal = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainSubTotal", optional);
            AutoTrainTaxTotal = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainTaxTotal", optional);
            AutoTrainCurrency = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainCurrency", optional);
            AutoTrainNetAmounts = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainNetAmounts", optional);
            AutoTrainTaxAmounts = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainTaxAmounts", optional);
            AutoTrainInvoiceDate = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainInvoiceDate", optional);
            AutoTrainInvoiceNumber = Common.SettingsLoader.LoadBoolean(xnMain, "AutoTrainInvoiceNumber", optional);
            #endregion

            return this;
        }

        /// <summary>
        /// Do a validation of the current setup and return all issues found.
        /// </summary>
        /// <returns>
        /// Returns a list of messages indicating what is wrong.
        /// </returns>
        public override List<ValidateResult> Validate()
        {
            // Collects every problem rather than stopping at the first.
            List<ValidateResult> lstReturn = new List<ValidateResult>();

            if (LocatorAmounts == null)
                lstReturn.Add(new ValidateResult("Amount locator not set"));

            // The template name needs either a template locator or an extraction field name.
            if (LocatorTemplate == null && string.IsNullOrWhiteSpace(FieldTemplateId))
                lstReturn.Add(new ValidateResult("If no template locator is set, an extraction field must be specified"));

            if (LocatorInvoiceDate == null)
                lstReturn.Add(new ValidateResult("InvoiceDate locator not set"));

            if (LocatorInvoiceNumber == null)
                lstReturn.Add(new ValidateResult("InvoiceNumber locator not set"));

            if (LocatorAmounts == null)
                lstReturn.Add(new ValidateResult("Amounts locator not set"));

            if (LocatorTotalAmount == null)
                lstReturn.Add(new ValidateResult("Total amount locator not set"));

            // The tax database and the tax-rates locator are required only in Advanced mode, which
            // matches Execute reading them only there. The country locator is never required.
            if (InvoiceLocatorType == InvoiceLocatorTypes.Advanced)
            {
                if (TaxRatesDatabase == null)
                    lstReturn.Add(new ValidateResult("Taxrates database not set"));

                if (LocatorTaxRates == null)
                    lstReturn.Add(new ValidateResult("Taxrates locator not set"));
            }

            if (LocatorCreditNote == null)
                lstReturn.Add(new ValidateResult("Credit note locator not set"));

            if (LocatorCurrency == null)
                lstReturn.Add(new ValidateResult("Currency locator not set"));

            // FieldTemplateId is required here even when a template locator is linked.
            if (string.IsNullOrWhiteSpace(FieldTemplateId))
                lstReturn.Add(new ValidateResult("Template field not set"));

            return lstReturn;
        }

        /// <summary>
        /// Store all Items from the locator 
        /// </summary>
        public override void StoreItems()
        {
            // Base components come first. Then every linked child locator is added and asked to
            // store its own components, so the whole tree of linked locators is gathered. Links
            // are resolved through the getters at this moment.
            base.StoreItems();

            if (LocatorTemplate != null)
            {
                StoredComponents.Add(LocatorTemplate as BaseLocator);
                LocatorTemplate.StoreItems();
            }

                if (LocatorAmounts != null)
                {
                    StoredComponents.Add(LocatorAmounts as BaseLocator);
                    LocatorAmounts.StoreItems();
                }

                if (LocatorTotalAmount != null)
                {
                    StoredComponents.Add(LocatorTotalAmount as BaseLocator);
                    LocatorTotalAmount.StoreItems();
                }

                if (LocatorInvoiceNumber != null)
                {
                    StoredComponents.Add(LocatorInvoiceNumber as BaseLocator);
                    LocatorInvoiceNumber.StoreItems();
                }

                if (LocatorInvoiceDate != null)
                {
                    StoredComponents.Add(LocatorInvoiceDate as BaseLocator);
                    LocatorInvoiceDate.StoreItems();
                }

                if (LocatorTaxRates != null)
                {
                    StoredComponents.Add(LocatorTaxRates as BaseLocator);
                    LocatorTaxRates.StoreItems();
                }

                if (LocatorCreditNote != null)
                {
                    StoredComponents.Add(LocatorCreditNote as BaseLocator);
                    LocatorCreditNote.StoreItems();
                }

                if (LocatorCurrency != null)
                {
                    StoredComponents.Add(LocatorCurrency as BaseLocator);
                    LocatorCurrency.StoreItems();
                }

                if (LocatorCountry != null)
                {
                    StoredComponents.Add(LocatorCountry as BaseLocator);
                    LocatorCountry.StoreItems();
                }

            // The tax database is added on its own; nothing further is asked of it.
            if (TaxRatesDatabase != null)
            {
                StoredComponents.Add(TaxRatesDatabase);
            }
        }

        /// <summary>
        /// UnStore all Items from the locator. 
        /// </summary>
        public override void UnStoreItems()
        {
            base.UnStoreItems();

            // Each field is asked to unstore its items, so Fields must be non-null here.
            foreach (var storeField in Fields)
                storeField.UnStoreItems();
        }

        /// <summary>
        /// Check if the current locator containts a specific locator. 
        /// </summary>
        /// <returns>
        /// Returns true if the locator is present, otherwise false
        /// </returns>
        public override bool HasComponentId(Guid id)
        {
            // True when the base knows the id, or when it equals any of the nine child-locator ids
            // or the database id. Unset links hold Guid.Empty, so asking about Guid.Empty returns
            // true whenever any link is unset.
            if (base.HasComponentId(id))
                return true;

            if (LocatorTemplateId.Equals(id))
                return true;

            if (LocatorAmountsId.Equals(id))
                return true;

            if (LocatorTotalAmountId.Equals(id))
                return true;

            if (LocatorInvoiceNumberId.Equals(id))
                return true;

            if (LocatorInvoiceDateId.Equals(id))
                return true;

            if (LocatorTaxRatesId.Equals(id))
                return true;

            if (LocatorCreditNoteId.Equals(id))
                return true;

            if (LocatorCurrencyId.Equals(id))
                return true;

            if (LocatorCountryId.Equals(id))
                return true;

            if (TaxRatesDatabaseId.Equals(id))
                return true;

            return false;
        }

        /// <summary>
        /// Replace an old component id with the new component id. Used to replace child locators. 
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Every link equal to oldId is redirected. The Id setters ignore Guid.Empty, so a
            // newId of Empty leaves matching links in place, and an oldId of Empty gives newId to
            // every unset link.
            base.ReplaceComponentId(oldId, newId);

            if (LocatorTemplateId.Equals(oldId))
                LocatorTemplateId = newId;

            if (LocatorAmountsId.Equals(oldId))
                LocatorAmountsId = newId;

            if (LocatorTotalAmountId.Equals(oldId))
                LocatorTotalAmountId = newId;

            if (LocatorInvoiceNumberId.Equals(oldId))
                LocatorInvoiceNumberId = newId;

            if (LocatorInvoiceDateId.Equals(oldId))
                LocatorInvoiceDateId = newId;

            if (LocatorTaxRatesId.Equals(oldId))
                LocatorTaxRatesId = newId;

            if (LocatorCreditNoteId.Equals(oldId))
                LocatorCreditNoteId = newId;

            if (LocatorCurrencyId.Equals(oldId))
                LocatorCurrencyId = newId;

            if (LocatorCountryId.Equals(oldId))
                LocatorCountryId = newId;

            if (TaxRatesDatabaseId.Equals(oldId))
                TaxRatesDatabaseId = newId;
        }
        #endregion
    }
}
