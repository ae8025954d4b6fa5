/*
 * Settings for a classifier step in classification. It refers to a locator, and optionally to a
 * validation rule and a field formatter, by Guid, and resolves each through shared collections
 * when read. SaveToXml and LoadFromXml add the two ids as child elements of the base element.
 * StoreItems takes snapshots of the resolved rule and formatter into the Stored properties. While
 * set, these snapshots take precedence in the getters and are the extra children returned by
 * GetChildComponents, until UnStoreItems clears them. HasComponentId and ReplaceComponentId let
 * callers find and remap references to the rule and formatter ids.
 */
using System;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeClassifier : ActivityProcessTypeClassifier
    {
        private Guid _validationRuleId;
        private Guid _formatterId;

        public override ILocator Locator
        {
            // An empty locatorId means no locator. Any other id is looked up in LocatorsCollection
            // on every read rather than cached.
            get => locatorId == Guid.Empty ? null : LocatorsCollection.GetItem(locatorId);
            // Only the locator's Id is kept. Assigning null resets it to Guid.Empty.
            set => locatorId = value != null ? value.Id : Guid.Empty;
        }

        public Guid ValidationRuleId
        {
            get => _validationRuleId;
            // Guid.Empty is ignored and the previous id is kept, so this setter cannot clear the
            // reference. Clearing goes through ValidationRule = null.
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
                // A snapshot taken by StoreItems takes precedence over the id lookup. While it is
                // set, this returns that object even if ValidationRuleId has changed since.
                if (StoredValidationRule != null)
                {
                    return StoredValidationRule;
                }

                return ValidationRuleId == Guid.Empty ? null : Validation.Settings.ValidationRulesCollection.GetItem(ValidationRuleId);
            }
            // This writes the field directly, bypassing the Guid.Empty guard, so assigning null
            // clears the id.
            set => _validationRuleId = value?.Id ?? Guid.Empty;
        }

        public Guid FormatterId
        {
            get => _formatterId;
            // Same rule as ValidationRuleId: empty values are ignored, and Formatter = null is the
            // way to clear.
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
            set => _formatterId = value?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Both ids are always written as text children. An unset id is written in the empty Guid's
        /// string form.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);

            var xnEntry = xml.CreateElement("ValidationRuleId");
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

            // Because the setters ignore Guid.Empty, a loaded empty id leaves whatever id this
            // object already held.
            ValidationRuleId = SettingsLoader.LoadGuid(xnMain,  "ValidationRuleId", optional);
            FormatterId = SettingsLoader.LoadGuid(xnMain,  "FormatterId", optional);

            return this;
        }


        /// <summary>
        /// Only the locator is checked here. Rule and formatter ids that no longer resolve produce
        /// no result.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var retValue = new List<ValidateResult>();

            if (Locator == null)
            {
                retValue.Add(new ValidateResult("Classification classifier type has no valid classifier set"));
            }

            return retValue;
        }

        /// <summary>
        /// Set by StoreItems and cleared by UnStoreItems. While non-null they shadow the collection
        /// lookups in ValidationRule and Formatter.
        /// </summary>
        internal ValidationRuleBase StoredValidationRule { get; set; }
        internal FieldFormatterBase StoredFieldFormatter { get; set; }

        public override void StoreItems()
        {
            // Base items are stored first. Then the rule and formatter are resolved, using an
            // existing snapshot if there is one and the collection otherwise, and each stores its
            // own items.
            base.StoreItems();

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
            base.UnStoreItems();

            // ValidationRule is read before StoredValidationRule is set to null. The call
            // therefore reaches the snapshot if one exists, and otherwise the item resolved from
            // the collection.
            ValidationRule?.UnStoreItems();
            StoredValidationRule = null;

            Formatter?.UnStoreItems();
            StoredFieldFormatter = null;
        }

        /// <summary>
        /// Base children are yielded first, then the stored rule and formatter. Before StoreItems
        /// runs, only the base children appear.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var item in base.GetChildComponents())
            {
                yield return item;
            }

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
            if (base.HasComponentId(id))
            {
                return true;
            }

            if (ValidationRuleId == id)
            {
                return true;
            }

            if (FormatterId == id)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When newId is Guid.Empty the matching id stays unchanged, because the setters ignore
        /// empty values.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);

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
