/*
 * Settings for a classification condition based on an extraction field, with an optional
 * validation rule and field formatter referenced by Guid. The getters prefer snapshots made by
 * StoreItems and otherwise look the ids up in the shared collections. The ids travel through XML
 * as two child elements. Validate reports a missing field name and any id that no longer resolves.
 * The component methods expose the snapshots as children and let ids be found or remapped. Unlike
 * the classifier type, none of these methods calls into the base class for its component handling.
 */
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeField : ActivityProcessTypeField
    {
        private Guid _validationRuleId;
        private Guid _formatterId;

        public Guid ValidationRuleId
        {
            get => _validationRuleId;
            // Guid.Empty is ignored, so the id can only be cleared through ValidationRule = null.
            set
            {
                if (value != Guid.Empty)
                {
                    _validationRuleId = value;
                }
            }
        }

        public ValidationRuleBase ValidationRule
        {
            get
            {
                if (StoredValidationRule != null)
                {
                    return StoredValidationRule;
                }

                // With no snapshot and no id, there is nothing to resolve.
                if (ValidationRuleId == Guid.Empty)
                {
                    return null;
                }
                return Validation.Settings.ValidationRulesCollection.GetItem(ValidationRuleId);
            }
            set
            {
                // Null clears the id directly, bypassing the empty-value guard in
                // ValidationRuleId.
                if (value == null)
                {
                    _validationRuleId = Guid.Empty;
                    return;
                }
                _validationRuleId = value.Id;
            }
        }

        public Guid FormatterId
        {
            get => _formatterId;
            // Empty values are ignored. Clearing goes through Formatter = null.
            set
            {
                if (value != Guid.Empty)
                {
                    _formatterId = value;
                }
            }
        }

        public FieldFormatterBase Formatter
        {
            get
            {
                if (StoredFieldFormatter != null)
                {
                    return StoredFieldFormatter;
                }

                return FormatterId == Guid.Empty ? null : Validation.Settings.FieldFormattersCollection.GetItem(FormatterId);
            }
            set
            {
                if (value == null)
                {
                    _formatterId = Guid.Empty;
                    return;
                }
                _formatterId = value.Id;
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);

            var xnEntry = xml.CreateElement("ValidationRuleId");
            // An unset id is still written, in the empty Guid's string form.
            xnEntry.InnerText = ValidationRuleId.ToString();
            xnMain.AppendChild(xnEntry);

            xnEntry = xml.CreateElement("FormatterId");
            xnEntry.InnerText = FormatterId.ToString();
            xnMain.AppendChild(xnEntry);

            return xnMain;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // A loaded empty id is ignored by the setters, so any previously held id survives
            // loading.
            ValidationRuleId = SettingsLoader.LoadGuid(xnMain,  "ValidationRuleId", optional);
            FormatterId = SettingsLoader.LoadGuid(xnMain,  "FormatterId", optional);

            return this;
        }


        /// <summary>
        /// An empty id is not an error; only an id that resolves to nothing is reported. Example:
        /// FormatterId is set, no snapshot exists and the collection returns null, so one formatter
        /// message is added. A blank ExtractionFieldName adds a second message.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var retValue = new List<ValidateResult>();

            if (string.IsNullOrWhiteSpace(ExtractionFieldName))
            {
                retValue.Add(new ValidateResult("Extractionfield has no valid field set"));
            }

            if (!FormatterId.Equals(Guid.Empty) && Formatter == null)
            {
                retValue.Add(new ValidateResult("Extractionfield formatter was set but does not exist"));
            }

            if (!ValidationRuleId.Equals(Guid.Empty) && ValidationRule == null)
            {
                retValue.Add(new ValidateResult("Extractionfield validation rule was set but does not exist"));
            }


            return retValue;
        }

        internal ValidationRuleBase StoredValidationRule { get; set; }
        internal FieldFormatterBase StoredFieldFormatter { get; set; }

        /// <summary>
        /// Resolves each reference through the getter, which uses a snapshot if present and the
        /// collection otherwise. It keeps the result as the snapshot and lets it store its own
        /// items. No base call is made.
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

        /// <summary>
        /// Only the snapshots are unstored; the collections are not consulted here. Both properties
        /// end up null, so the getters fall back to id lookups.
        /// </summary>
        public override void UnStoreItems()
        {
            StoredValidationRule?.UnStoreItems();
            StoredValidationRule = null;

            StoredFieldFormatter?.UnStoreItems();
            StoredFieldFormatter = null;
        }

        /// <summary>
        /// Yields only the snapshots, so this is empty until StoreItems has run.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredValidationRule != null)
            {
                yield return StoredValidationRule;
            }

            if (StoredFieldFormatter != null)
            {
                yield return StoredFieldFormatter;
            }
        }

        public override bool HasComponentId(Guid id)
        {
            // A match on either reference counts. An id of Guid.Empty therefore matches whenever
            // either reference is unset.
            return ValidationRuleId == id || FormatterId == id;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Both ids are checked independently, so one id used for both references is replaced
            // in both. An empty newId leaves them unchanged.
            if (ValidationRuleId == oldId)
            {
                ValidationRuleId = newId;
            }
            if (FormatterId == oldId)
            {
                FormatterId = newId;
            }
        }
    }
}
