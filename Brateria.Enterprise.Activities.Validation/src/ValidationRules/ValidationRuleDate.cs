/*
 * Checks that a date-valued alternative falls inside a window around a reference date. The text is
 * first normalised by a date formatter, then parsed with that formatter's output format and
 * compared with the reference date minus DaysBefore and plus DaysAfter, each only when its check
 * flag is set. The formatter is held only as an id and is looked up again on every read. SaveToXml
 * and LoadFromXml use the same element names. The reference date is written and read only when the
 * rule is not tied to the current moment.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;


namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public class ValidationRuleDate : ValidationRuleBase
    {
        private Guid _formatterId;
        private DateTime _referenceDate;
        private bool _isReferenceDateToday;
        /// <summary>
        /// Static, so one handler set serves every instance. When it has subscribers it replaces
        /// the FieldFormattersCollection lookup. With several handlers, Invoke returns the last
        /// handler's result.
        /// </summary>
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;


        #region Constructor
        public ValidationRuleDate()
            : base()
        {
            // The flag starts false, so a new rule's reference date is the moment it was
            // constructed.
            ReferenceDate = DateTime.Now;
        }
        #endregion Constructor

        #region Properties
        public override ValidationRuleTypes ValidationRuleType { get; } = ValidationRuleTypes.Date;

        public Guid FormatterId
        {
            get { return _formatterId; }
            set
            {
                _formatterId = value;
            }
        }



        public FieldFormatterDate Formatter
        {
            get
            {
                // An empty id means no formatter is configured; ValidateAlternatives then falls
                // back to a default FieldFormatterDate.
                if (_formatterId.Equals(Guid.Empty))
                    return null;

                if (GetFieldFormatter != null)
                    return GetFieldFormatter.Invoke(_formatterId) as FieldFormatterDate;

                return FieldFormattersCollection.GetItem(_formatterId) as FieldFormatterDate;
            }
            set
            {
                if (value == null)
                {
                    _formatterId = Guid.Empty;
                }
                else
                {
                    _formatterId = value.Id;
                }
            }
        }

        public DateTime ReferenceDate
        {
            get
            {
                // While the flag is set, the stored value is ignored and each read returns the
                // live current time.
                if (IsReferenceDateToday)
                    return DateTime.Now;
                else
                    return _referenceDate;
            }
            set
            {
                _referenceDate = value;
            }
        }

        public bool IsReferenceDateToday
        {
            get { return _isReferenceDateToday; }

            set
            {
                _isReferenceDateToday = value;
                // Setting the flag overwrites the stored date with the current time. If the flag
                // is later cleared, that moment stays as the reference.
                if (value == true)
                    ReferenceDate = DateTime.Now;
            }
        }

        public bool CheckDaysBefore { get; set; }

        public bool CheckDaysAfter { get; set; }

        public int DaysBefore { get; set; }

        public int DaysAfter { get; set; }

        #endregion Properties

        #region Methods
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeSub;

            var xeMain = base.SaveToXml(xml);

            xeSub = xml.CreateElement("CheckDaysBefore");
            xeSub.InnerText = CheckDaysBefore.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("CheckDaysAfter");
            xeSub.InnerText = CheckDaysAfter.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("DaysBefore");
            xeSub.InnerText = DaysBefore.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("DaysAfter");
            xeSub.InnerText = DaysAfter.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("IsReferenceDateToday");
            xeSub.InnerText = IsReferenceDateToday.ToString();
            xeMain.AppendChild(xeSub);

            xeSub = xml.CreateElement("FormatterId");
            xeSub.InnerText = FormatterId.ToString();
            xeMain.AppendChild(xeSub);

            // When the rule follows today, no ReferenceDate element is written; LoadFromXml skips
            // reading it under the same condition.
            if (!IsReferenceDateToday)
            {
                xeSub = xml.CreateElement("ReferenceDate");
                // Stored to whole seconds with no offset or kind, so fractional seconds and the
                // DateTime kind are lost on reload.
                xeSub.InnerText = ReferenceDate.ToString("yyyy-MM-ddTHH:mm:ss");
                xeMain.AppendChild(xeSub);
            }

            return xeMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            CheckDaysBefore = SettingsLoader.LoadBoolean(xnMain, "CheckDaysBefore", optional);
            CheckDaysAfter = SettingsLoader.LoadBoolean(xnMain, "CheckDaysAfter", optional);
            DaysBefore = SettingsLoader.LoadInteger(xnMain, "DaysBefore", optional);
            DaysAfter = SettingsLoader.LoadInteger(xnMain, "DaysAfter", optional);
            // Must be read before the ReferenceDate check below, because that check decides
            // whether the element is expected at all.
            IsReferenceDateToday = SettingsLoader.LoadBoolean(xnMain, "IsReferenceDateToday", optional);
            FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            if (!IsReferenceDateToday)
            {
                ReferenceDate = SettingsLoader.LoadDateTime(xnMain, "ReferenceDate", optional);
            }

            return this;
        }

        public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField, IDocumentProcess docProcess, IProgress<ProgressMessage> progress, CancellationToken ct, SettingsProfile validationSettings = null)
        {
            try
            {
                // Whitespace-only text counts as empty, so it is decided by AllowEmptyField and
                // never reaches the formatter.
                if (string.IsNullOrWhiteSpace(currAlternative.Value))
                {
                    if (AllowEmptyField)
                    {
                        return new ValidationRuleResult(true);
                    }
                    else
                    {
                        return new ValidationRuleResult(false, "Date cannot be empty");
                    }
                }
                var refDate = IsReferenceDateToday ? DateTime.Now : ReferenceDate;


                

                var formatter = Formatter;
                if (formatter == null)
                {
                    formatter = new FieldFormatterDate();
                }
                // The formatted text is written back into the alternative before parsing. It stays
                // changed even if parsing or the range checks then fail.
                currAlternative.Value = formatter.FormatValue(currAlternative.Value, null, null, ct);
                // Parsing uses the invariant culture and requires an exact match with
                // OutputFormat. Any mismatch throws and ends in the catch block below.
                var date = DateTime.ParseExact(currAlternative.Value, formatter.OutputFormat, System.Globalization.CultureInfo.InvariantCulture);


                // The comparison includes the time of day, and the past check wins if both would
                // fail. Example: with refDate 10 March 12:00 and DaysBefore 5, the bound is 5
                // March 12:00. A parsed 5 March 00:00 is earlier, so it is rejected. A date
                // exactly on the bound passes because the test is strict.
                if (CheckDaysBefore && (refDate.AddDays(-1*DaysBefore) > date))
                {
                    return new ValidationRuleResult(false, "Date cannot be more then " + DaysBefore.ToString() + " days in the past");
                }
                else if (CheckDaysAfter && (refDate.AddDays(DaysAfter) < date))
                {
                    // Reached when the date lies beyond refDate plus DaysAfter. Example: refDate
                    // 10 March 12:00 with DaysAfter 2 gives 12 March 12:00, so 12 March 18:00
                    // fails while 12 March 12:00 passes.
                    return new ValidationRuleResult(false, "Date cannot be more then " + DaysAfter.ToString() + " days in the future");
                }
                else
                {
                    return new ValidationRuleResult(true);
                }
            }
            catch (Exception)
            {
                // Every exception raised in the try block, from the formatter, from parsing or
                // from anywhere else, is reported with this same format message.
                return new ValidationRuleResult(false, "Date is not in a valid format");
            }

        }

        public override void StoreItems()
        {
            base.StoreItems();
            // The Contains check keeps the formatter from being added to StoredComponents, and
            // having StoreItems called on it, more than once. Formatter is resolved anew on each
            // of these reads.
            if (Formatter != null && !StoredComponents.Contains(Formatter))
            {
                StoredComponents.Add(Formatter);
                Formatter.StoreItems();
            }
        }

        public override bool HasComponentId(Guid id)
        {
            // The formatter id is the only component this rule reports as referenced.
            return this.FormatterId.Equals(id);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Only an exact id match repoints the formatter; any other id leaves the rule
            // unchanged.
            if (FormatterId.Equals(oldId))
            {
                this.FormatterId = newId;

            }
        }
        #endregion Methods
    }
}
