/*
 * Holds the validation setup of one field: visibility and confirmation flags, up to two validation
 * rules, a formatter, and the rule-field mapping of each rule. Rules and the formatter are kept
 * only as Guids. Each read resolves them, in order, through a Stored* snapshot, then the static
 * lookup events, then the global collections, so resolution can be repeated and costly. The
 * Stored* snapshots are filled by StoreItems and cleared by UnStoreItems during copy/paste, and
 * while set they take precedence over the ids. The settings round-trip through XML, and Validate
 * reports combinations that are inconsistent or point at items that no longer resolve.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings
{
    [Serializable]
    public class ValidationField : IItemsCopyPaste, IValidationField
    {
        /// <summary>
        /// Holds the stored flag; the IsAlwaysValid getter can override it.
        /// </summary>
        private bool _isAlwaysValid;
        /// <summary>
        /// For all these ids, Guid.Empty means nothing is selected.
        /// </summary>
        private Guid _validationRuleId;
        private Guid _validationRuleId2;
        private Guid _formatterId;
        private Guid _validationRuleFieldId;
        private Guid _validationRuleFieldId2;

        /// <summary>
        /// These are static, so a handler serves every instance. Once one is attached, it replaces
        /// the collection lookup. With several handlers attached, Invoke returns the result of the
        /// last one.
        /// </summary>
        public static event Func<Guid, IValidationRule> GetValidationRule;
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;

        public Guid Id { get; set; }

        public string Name { get; set; }

        public DesignFieldTypes DesignFieldType { get; set; }

        public bool IsRequired { get; set; }

        public bool IsVisible { get; set; }

        public bool IsConfirm { get; set; }

        /// <summary>
        /// Reads true whenever IsReadOnly is set, whatever value was assigned. SaveToXml writes
        /// this computed value, so a read-only field is always saved as always valid.
        /// </summary>
        public bool IsAlwaysValid
        {
            get
            {
                if (IsReadOnly)
                    return true;

                return _isAlwaysValid;
            }
            set { _isAlwaysValid = value; }
        }

        public bool IsReadOnly { get; set; }

        public bool IsConfirmUntrained { get; set; }

        /// <summary>
        /// True only when every flag is false and no rule or formatter resolves. Reading the rule
        /// and formatter properties can raise the lookup events. Mapped rule fields and the field
        /// types are not considered.
        /// </summary>
        public bool IsDefaultSettings
        {
            get
            {
                return !IsVisible && !IsConfirm && !IsRequired && Formatter == null && ValidationRule == null && !IsAlwaysValid && !IsReadOnly && !IsConfirmUntrained && ValidationRule2 == null;
            }
        }

        public Common.Interfaces.IExtractionResult ExtractionResult { get; set; }

        /// <summary>
        /// Guid.Empty is ignored, so this setter cannot clear the rule; assigning ValidationRule =
        /// null does that. Every assignment, even an empty one, resets the mapped rule field id to
        /// Guid.Empty. This is why LoadFromXml must set the rule id before the rule field id.
        /// </summary>
        public Guid ValidationRuleId
        {
            get { return _validationRuleId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    _validationRuleId = value;

                ValidationRuleField = null;
            }
        }

        /// <summary>
        /// Resolution order: stored snapshot, then no rule for Guid.Empty, then the event handler,
        /// then ValidationRulesCollection. If the handler returns an object that is not a
        /// ValidationRuleBase, the "as" cast yields null.
        /// </summary>
        public ValidationRuleBase ValidationRule
        {
            get
            {
                if (StoredValidationRule != null)
                    return StoredValidationRule;

                if (_validationRuleId.Equals(Guid.Empty))
                    return null;
                
                if(GetValidationRule != null)
                    return GetValidationRule.Invoke(_validationRuleId) as ValidationRuleBase;

                return ValidationRulesCollection.GetItem(_validationRuleId);
            }
            // Changes only the id. It neither clears StoredValidationRule, which the getter still
            // prefers, nor resets the mapped rule field as the id setter does.
            set
            {
                if (value == null)
                    _validationRuleId = Guid.Empty;
                else
                    _validationRuleId = value.Id;
            }
        }

        /// <summary>
        /// Works like ValidationRuleId: an empty Guid is ignored, but the second rule's mapped
        /// field is reset on every assignment.
        /// </summary>
        public Guid ValidationRuleId2
        {
            get { return _validationRuleId2; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    _validationRuleId2 = value;

                ValidationRuleField2 = null;
            }
        }

        /// <summary>
        /// Resolves in the same order as ValidationRule, using the second id and
        /// StoredValidationRule2.
        /// </summary>
        public ValidationRuleBase ValidationRule2
        {
            get
            {
                if (StoredValidationRule2 != null)
                    return StoredValidationRule2;

                if (_validationRuleId2.Equals(Guid.Empty))
                    return null;
                
                if(GetValidationRule != null)
                    return GetValidationRule.Invoke(_validationRuleId2) as ValidationRuleBase;

                return ValidationRulesCollection.GetItem(_validationRuleId2);
            }
            set
            {
                if (value == null)
                    _validationRuleId2 = Guid.Empty;
                else
                    _validationRuleId2 = value.Id;
            }
        }

        /// <summary>
        /// An empty Guid is ignored, so clearing goes through Formatter = null. No mapping depends
        /// on the formatter, so nothing else is reset.
        /// </summary>
        public Guid FormatterId
        {
            get { return _formatterId; }
            set {
                if (!value.Equals(Guid.Empty))
                    _formatterId = value;
            }
        }

        /// <summary>
        /// Resolution order: stored snapshot, then no formatter for Guid.Empty, then
        /// GetFieldFormatter, then FieldFormattersCollection.
        /// </summary>
        public FieldFormatters.FieldFormatterBase Formatter
        {
            get
            {
                if (StoredFieldFormatter != null)
                    return StoredFieldFormatter;

                if (_formatterId.Equals(Guid.Empty))
                    return null;
                
                if (GetFieldFormatter != null)
                    return GetFieldFormatter.Invoke(_formatterId) as FieldFormatters.FieldFormatterBase;

                return FieldFormattersCollection.GetItem(_formatterId);
            }
            set
            {
                if (value == null)
                    _formatterId = Guid.Empty;
                else
                    _formatterId = value.Id;
            }
        }

        /// <summary>
        /// Cannot be cleared with Guid.Empty. The id is cleared by assigning ValidationRuleField =
        /// null or any value to ValidationRuleId.
        /// </summary>
        public Guid ValidationRuleFieldId
        {
            get { return _validationRuleFieldId; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    _validationRuleFieldId = value;
            }
        }

        /// <summary>
        /// Only Lookup and Invoice rules expose Fields. The id is matched against them, so any
        /// other rule type, or an id with no match, gives null. ValidationRule is resolved again
        /// for each type test and cast.
        /// </summary>
        public IValidationRuleField ValidationRuleField
        {
            get
            {
                if (ValidationRule is ValidationRuleLookup)
                    return (ValidationRule as ValidationRuleLookup).Fields.FirstOrDefault(p => p.Id == _validationRuleFieldId);
                
                if (ValidationRule is ValidationRuleInvoice)
                    return (ValidationRule as ValidationRuleInvoice).Fields.FirstOrDefault(p => p.Id == _validationRuleFieldId);

                return null;
            }
            set
            {
                if (value == null)
                    _validationRuleFieldId = Guid.Empty;
                else
                    _validationRuleFieldId = value.Id;
            }
        }

        public Guid ValidationRuleFieldId2
        {
            get { return _validationRuleFieldId2; }
            set
            {
                if (!value.Equals(Guid.Empty))
                    _validationRuleFieldId2 = value;
            }
        }

        /// <summary>
        /// Same lookup as ValidationRuleField, against the second rule and its id.
        /// </summary>
        public IValidationRuleField ValidationRuleField2
        {
            get
            {
                if (ValidationRule2 is ValidationRuleLookup)
                    return (ValidationRule2 as ValidationRuleLookup).Fields.FirstOrDefault(p => p.Id == _validationRuleFieldId2);
                
                if (ValidationRule2 is ValidationRuleInvoice)
                    return (ValidationRule2 as ValidationRuleInvoice).Fields.FirstOrDefault(p => p.Id == _validationRuleFieldId2);

                return null;
            }
            set
            {
                if (value == null)
                    _validationRuleFieldId2 = Guid.Empty;
                else
                    _validationRuleFieldId2 = value.Id;
            }
        }

        public FieldTypes FieldType { get; set; }

        /// <summary>
        /// Booleans are written by bool.ToString as "True"/"False", Guids in default format, and
        /// enums as integers. IsVisible and ExtractionResult are not persisted.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnSettings = xml.CreateElement("Field");

            XmlElement xnField = xml.CreateElement("Id");
            xnField.InnerText = Id.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("Name");
            xnField.InnerText = Name;
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("IsRequired");
            xnField.InnerText = IsRequired.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("IsConfirm");
            xnField.InnerText = IsConfirm.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("IsConfirmUntrained");
            xnField.InnerText = IsConfirmUntrained.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("IsAlwaysValid");
            xnField.InnerText = IsAlwaysValid.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("IsReadOnly");
            xnField.InnerText = IsReadOnly.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("ValidationRuleId");
            xnField.InnerText = ValidationRuleId.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("ValidationRuleId2");
            xnField.InnerText = ValidationRuleId2.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("ValidationRuleFieldId");
            xnField.InnerText = ValidationRuleFieldId.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("ValidationRuleFieldId2");
            xnField.InnerText = ValidationRuleFieldId2.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("FormatterId");
            xnField.InnerText = FormatterId.ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("FieldType");
            xnField.InnerText = ((int)FieldType).ToString();
            xnSettings.AppendChild(xnField);

            xnField = xml.CreateElement("DesignFieldType");
            xnField.InnerText = ((int)DesignFieldType).ToString();
            xnSettings.AppendChild(xnField);

            return xnSettings;
        }

        /// <summary>
        /// The order matters: each rule id must be loaded before its rule field id, because the
        /// rule id setters reset the mapping. Loaded Guid.Empty values go through setters that
        /// ignore them, so loading into a reused instance keeps its earlier rule, formatter and
        /// field ids.
        /// </summary>
        public virtual ValidationField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = Common.SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = Common.SettingsLoader.LoadString(xnMain, "Name", optional);
            IsRequired = Common.SettingsLoader.LoadBoolean(xnMain, "IsRequired", optional);
            IsConfirm = Common.SettingsLoader.LoadBoolean(xnMain, "IsConfirm", optional);
            IsConfirmUntrained = Common.SettingsLoader.LoadBoolean(xnMain, "IsConfirmUntrained", optional);
            IsReadOnly = Common.SettingsLoader.LoadBoolean(xnMain, "IsReadOnly", optional);
            IsAlwaysValid = Common.SettingsLoader.LoadBoolean(xnMain, "IsAlwaysValid", optional);
            ValidationRuleId = Common.SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
            ValidationRuleId2 = Common.SettingsLoader.LoadGuid(xnMain, "ValidationRuleId2", optional);
            ValidationRuleFieldId = Common.SettingsLoader.LoadGuid(xnMain, "ValidationRuleFieldId", optional);
            ValidationRuleFieldId2 = Common.SettingsLoader.LoadGuid(xnMain, "ValidationRuleFieldId2", optional);
            FormatterId = Common.SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            FieldType = (FieldTypes)Common.SettingsLoader.LoadInteger(xnMain, "FieldType", optional);
            DesignFieldType = (DesignFieldTypes)Common.SettingsLoader.LoadInteger(xnMain, "DesignFieldType", optional);

            return this;
        }

        /// <summary>
        /// Forwards to the virtual public method, so callers using the interface get subclass
        /// behaviour and the same instance back.
        /// </summary>
        IValidationField IValidationField.LoadFromXml(XmlNode xnMain, bool optional)
        {
            return LoadFromXml(xnMain, optional);
        }

        /// <summary>
        /// Collects messages without throwing and returns an empty list when nothing is wrong. A
        /// hidden field that is not always valid gets an Error for each rule, formatter, required
        /// or confirm flag it still carries.
        /// </summary>
        public List<Common.Interfaces.ValidateResult> Validate()
        {
            var result = new List<Common.Interfaces.ValidateResult>();

            if (!IsVisible && !IsAlwaysValid)
            {
                if (ValidationRule != null)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is hidden but has a validation rule set. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (ValidationRule2 != null)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is hidden but has a validation rule 2 set. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (Formatter != null)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is hidden but has a formatter set. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (IsRequired)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is hidden but is required. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (IsConfirm)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is hidden but marked to be confirmed", Common.Interfaces.ValidateResult.Weights.Error));
            }

            if (IsReadOnly && !IsAlwaysValid)
            {
                if (ValidationRule != null)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is readonly but has a validation rule set. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (ValidationRule2 != null)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is readonly but has a validation rule 2 set. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (Formatter != null)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is readonly but has a formatter set. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (IsRequired)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is readonly but is required. Please mark as always valid", Common.Interfaces.ValidateResult.Weights.Error));
                if (IsConfirm)
                    result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' is readonly but marked to be confirmed", Common.Interfaces.ValidateResult.Weights.Error));
            }
                
            // An id that is set but resolves to null means the referenced rule is gone. While a
            // stored snapshot exists, the getter returns it and no message is added.
            if (!_validationRuleId.Equals(Guid.Empty) && ValidationRule == null)
                result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' validation rule is invalid"));

            if (!_validationRuleId2.Equals(Guid.Empty) && ValidationRule2 == null)
                result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' validation rule 2 is invalid"));

            if (!_formatterId.Equals(Guid.Empty) && Formatter == null)
                result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' formatter is invalid"));

            // Only Lookup rules are checked for a missing mapped field; an Invoice rule with no
            // mapping adds no message.
            if (ValidationRule is ValidationRuleLookup && ValidationRuleField == null)
                result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' has a database validation rule selected but no mapped field"));

            if (ValidationRule2 is ValidationRuleLookup && ValidationRuleField2 == null)
                result.Add(new Common.Interfaces.ValidateResult("Field '" + Name + "' has a database validation rule 2 selected but no mapped field"));

            return result;
        }

        /// <summary>
        /// Snapshots taken by StoreItems for copy/paste. While non-null, they replace id resolution
        /// in the matching getters.
        /// </summary>
        internal ValidationRuleBase StoredValidationRule { get; set; }

        internal ValidationRuleBase StoredValidationRule2 { get; set; }

        internal FieldFormatters.FieldFormatterBase StoredFieldFormatter { get; set; }

        /// <summary>
        /// Copies each resolvable reference into its Stored* property and has it store its own
        /// children. After this, the getters return the snapshots; unresolvable references stay
        /// null.
        /// </summary>
        public void StoreItems()
        {
            if (ValidationRule != null)
            {
                StoredValidationRule = ValidationRule;
                StoredValidationRule.StoreItems();
            }

            if (ValidationRule2 != null)
            {
                StoredValidationRule2 = ValidationRule2;
                StoredValidationRule2.StoreItems();
            }

            if (Formatter != null)
            {
                StoredFieldFormatter = Formatter;
                StoredFieldFormatter.StoreItems();
            }
        }

        /// <summary>
        /// Yields only the snapshots that are present, in the order rule, rule 2, formatter. The
        /// sequence is empty until StoreItems has run.
        /// </summary>
        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredValidationRule != null)
                yield return StoredValidationRule;
            if (StoredValidationRule2 != null)
                yield return StoredValidationRule2;
            if (StoredFieldFormatter != null)
                yield return StoredFieldFormatter;
            yield break;
        }

        /// <summary>
        /// Releases each snapshot's children before dropping it, so the getters go back to
        /// resolving by id.
        /// </summary>
        public void UnStoreItems()
        {
            if (StoredValidationRule != null)
                StoredValidationRule.UnStoreItems();
            StoredValidationRule = null;
            if (StoredValidationRule2 != null)
                StoredValidationRule2.UnStoreItems();
            StoredValidationRule2 = null;
            if (StoredFieldFormatter != null)
                StoredFieldFormatter.UnStoreItems();
            StoredFieldFormatter = null;
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <summary>
        /// Compares only the two rule ids and the formatter id; mapped rule field ids are not
        /// checked. Guid.Empty matches whenever any of those slots is unset.
        /// </summary>
        public bool HasComponentId(Guid id)
        {
            return ValidationRuleId == id || ValidationRuleId2 == id || FormatterId == id;
        }

        /// <summary>
        /// Goes through the id setters, so replacing a rule id also resets that rule's mapped
        /// field, and a newId of Guid.Empty leaves the old id in place.
        /// </summary>
        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (ValidationRuleId == oldId) ValidationRuleId = newId;
            if (ValidationRuleId2 == oldId) ValidationRuleId2 = newId;
            if (FormatterId == oldId) FormatterId = newId;
        }
    }
}
