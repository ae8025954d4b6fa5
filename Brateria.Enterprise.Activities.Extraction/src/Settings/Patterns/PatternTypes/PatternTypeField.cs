/*
 * Decides whether a document matches by reading one named extraction result, optionally
 * reformatting a copy of it and then running a validation rule on it. The rule and the formatter
 * are stored only as ids and are resolved through static events. A host must subscribe to those
 * events before either property is read with a non-empty id. The same events let the host register
 * or replace items globally during copy-paste. In copy-paste, StoreItems captures the resolved
 * objects, UpdateFromStored re-registers them according to the paste logic, and UnStoreItems
 * releases them. XML save and load round-trip the field name and both ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes
{
#pragma warning disable
    [Serializable]
    public class PatternTypeField : PatternTypeSimple
    {
        /// <summary>
        /// These static events are shared by every instance and hide same-named members of the base
        /// class. The property getters invoke the lookup events directly, so a handler must be
        /// attached before an id is resolved.
        /// </summary>
        public static new event Func<Guid, IValidationRule> GetValidationRule = null;
        public static new event Func<Guid, IFieldFormatter> GetFieldFormatter = null;
        /// <summary>
        /// The bool is passed as false for Keep and true for Duplicate in UpdateFromStored.
        /// </summary>
        public static new event Action<IValidationRule, bool> ValidationRuleAddItemGlobal = null;
        public static new event Action<IValidationRule> ValidationRuleReplaceItemGlobal = null;
        public static new event Action<IFieldFormatter, bool> FormatterAddItemGlobal = null;
        public static new event Action<IFieldFormatter> FormatterReplaceItemGlobal = null;



        /// <summary>
        /// Guid.Empty here means that no rule is assigned.
        /// </summary>
        private Guid _validationRuleId;
        private Guid _formatterId;


        public string ExtractionFieldName { get; set; }

        /// <summary>
        /// Assigning Guid.Empty is ignored and keeps the previous id, so only setting
        /// ValidationRule to null can clear it. This also means a missing or empty id in loaded XML
        /// leaves the current value in place.
        /// </summary>
        public Guid ValidationRuleId
        {
            get
            {
                return _validationRuleId;
            }
            set
            {
                if (value.Equals(Guid.Empty) == false)
                {
                    _validationRuleId = value;
                }
            }
        }
        /// <summary>
        /// Each read resolves the id afresh through GetValidationRule, so the result reflects
        /// whatever the handler currently returns for that id.
        /// </summary>
        public IValidationRule ValidationRule
        {
            get
            {
                if (_validationRuleId.Equals(Guid.Empty) == true)
                {
                    return null;
                }
                return GetValidationRule(_validationRuleId);
            }
            set
            {
                if (value == null)
                {
                    _validationRuleId = Guid.Empty;
                }
                else
                {
                    _validationRuleId = value.Id;
                }
            }
        }

        /// <summary>
        /// As with ValidationRuleId, Guid.Empty is ignored on assignment, and only Formatter = null
        /// clears the id.
        /// </summary>
        public Guid FormatterId
        {
            get
            {
                return _formatterId;
            }
            set
            {
                if (value.Equals(Guid.Empty) == false)
                {
                    _formatterId = value;
                }
            }
        }
        /// <summary>
        /// The formatter is resolved on every read through GetFieldFormatter.
        /// </summary>
        public IFieldFormatter Formatter
        {
            get
            {
                if (_formatterId.Equals(Guid.Empty) == true)
                {
                    return null;
                }
                return GetFieldFormatter(_formatterId);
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

        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator,
    string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct,
    Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            // Only the first child of the import info is inspected.
            WorkflowDocument doc = info.Children[0];

            if(doc.ExtractionResults != null)
            {
                // The field name is compared case-insensitively. For example, a setting of
                // "InvoiceNo" finds a result named "invoiceno".
                IExtractionResult result = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.ToLower().Equals(ExtractionFieldName.ToLower()));
                IExtractionResult updatedResult = result;
                if (result != null)
                {
                    // An empty or whitespace-only value never matches.
                    if (string.IsNullOrWhiteSpace(result.Value) == false)
                    {
                        if (Formatter != null)
                        {
                            try
                            {
                                // The formatter works on a clone, so the extraction result stored
                                // on the document keeps its unformatted value. Only the validation
                                // below sees the formatted copy.
                                updatedResult = result.Clone();
                                Formatter.Execute(doc, updatedResult, 0, progress, ct, 0);
                            }
                            catch (Exception)
                            {
                                // Any formatter exception is treated as a non-match instead of
                                // aborting the pattern evaluation.
                                return false;
                            }
                        }
                        if (ValidationRule != null)
                        {
                            IValidationRuleResult validationResult = ValidationRule.Execute(
                                doc, updatedResult, 0, progress, ct, 0, docProcess, null);
                            // The match is decided only by IsValidAll. When no validation rule is
                            // set, a non-empty value still falls through to the final return
                            // false.
                            return validationResult.IsValidAll;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // A missing field is reported through progress and counts as a non-match, not
                    // as an error.
                    progress.Report(new ProgressMessage("Extractionfield " + ExtractionFieldName + " does not exist and will be ignored"));
                }
            }
            else
            {
                // Running this pattern before extraction is a hard error, unlike a missing single
                // field.
                throw new Exception("Extraction results do not exist, please perform extraction before this process step.");
            }

            return false;
        }

        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            System.Xml.XmlElement xe = base.SaveToXml(xml);

            System.Xml.XmlElement xeNew = null;

            // These element names must match the names read in LoadFromXml.
            xeNew = xml.CreateElement("ExtractionFieldName");
            xeNew.InnerText = ExtractionFieldName;
            xe.AppendChild(xeNew);

            xeNew = xml.CreateElement("ValidationRuleId");
            xeNew.InnerText = ValidationRuleId.ToString();
            xe.AppendChild(xeNew);


            xeNew = xml.CreateElement("FormatterId");
            xeNew.InnerText = FormatterId.ToString();
            xe.AppendChild(xeNew);

            return xe;
        }

        public override PatternTypeSimple LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            // The base part is loaded first, then the fields that this class adds.
            base.LoadFromXml(xnMain, optional);

            ExtractionFieldName = SettingsLoader.LoadString(xnMain, "ExtractionFieldName", optional);
            ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
            FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);

            return this;
        }

        /// <summary>
        /// A validation rule is mandatory, while a formatter is optional. Either one is flagged if
        /// its id is set but no longer resolves.
        /// </summary>
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> results = new List<ValidateResult>();

            if (string.IsNullOrWhiteSpace(ExtractionFieldName) == true)
            {
                results.Add(new ValidateResult("Extractionfield pattern has no valid field set"));
            }
            if (FormatterId.Equals(Guid.Empty) == false)
            {
                if (Formatter == null)
                {
                    results.Add(new ValidateResult("Extractionfield pattern formatter was set but does not exist"));
                }
            }

            if (ValidationRuleId.Equals(Guid.Empty) == false)
            {
                if (ValidationRule == null)
                {
                    results.Add(new ValidateResult("Extractionfield pattern validation rule was set but does not exist"));
                }
            }
            else
            {
                results.Add(new ValidateResult("Extractionfield pattern validation rule must be set"));
            }

            return results;
        }


        /// <summary>
        /// This property holds the rule captured by StoreItems until UpdateFromStored or
        /// UnStoreItems uses it.
        /// </summary>
        protected IValidationRule StoredValidationRule { get; set; }

        protected IFieldFormatter StoredFieldFormatter { get; set; }

        /// <summary>
        /// Each present item is captured and asked to store its own sub-items, so a later paste can
        /// recreate them.
        /// </summary>
        public override void StoreItems()
        {
            if (ValidationRule != null)
            {
                StoredValidationRule = ValidationRule;
                StoredValidationRule.StoreItems();
            }
            if (Formatter != null)
            {
                StoredFieldFormatter = Formatter;
                StoredFieldFormatter.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            StoredValidationRule?.UnStoreItems();
            StoredValidationRule = null;

            StoredFieldFormatter?.UnStoreItems();
            StoredFieldFormatter = null;
        }

        /// <summary>
        /// Keep and Duplicate register the stored item globally and then point this pattern at the
        /// stored item's Id. Overwrite replaces the global item and leaves the id unchanged. In
        /// every case the logic is then passed down to the item's own stored children.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {

            if (StoredValidationRule != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.Keep:
                        ValidationRuleAddItemGlobal(StoredValidationRule, false);
                        ValidationRuleId = StoredValidationRule.Id;
                        break;

                    case RulePasteLogic.Duplicate:
                        ValidationRuleAddItemGlobal(StoredValidationRule, true);
                        ValidationRuleId = StoredValidationRule.Id;
                        break;

                    case RulePasteLogic.Overwrite:
                        ValidationRuleReplaceItemGlobal(StoredValidationRule);
                        break;
                }
                StoredValidationRule.UpdateFromStored(logic);
            }

            if (StoredFieldFormatter != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.Keep:
                        FormatterAddItemGlobal(StoredFieldFormatter, false);
                        FormatterId = StoredFieldFormatter.Id;
                        break;

                    case RulePasteLogic.Duplicate:
                        FormatterAddItemGlobal(StoredFieldFormatter, true);
                        FormatterId = StoredFieldFormatter.Id;
                        break;

                    case RulePasteLogic.Overwrite:
                        FormatterReplaceItemGlobal(StoredFieldFormatter);
                        break;
                }
                StoredFieldFormatter.UpdateFromStored(logic);
            }
        }

    }
}
