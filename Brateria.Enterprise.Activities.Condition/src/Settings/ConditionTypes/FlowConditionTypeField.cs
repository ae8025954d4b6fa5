/*
 * Holds the settings of an extraction-field condition: the field name from the base type plus a
 * validation rule and an optional formatter, referenced by Guid id. The ValidationRule and
 * Formatter getters first return a copy-paste snapshot when present, return null for an empty id,
 * and otherwise look the id up in the shared rule or formatter collection. Only the ids go to XML,
 * after the base element's data. StoreItems snapshots the resolved objects so copies carry them,
 * and UnStoreItems drops the snapshots so lookups by id resume.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Condition.Settings.ConditionTypes;

[Serializable]
public class FlowConditionTypeField : ActivityProcessTypeField
{
    private Guid _validationRuleId;

    /// <summary>
    /// The setter ignores Guid.Empty, so a set id cannot be cleared through this property; only
    /// assigning null to ValidationRule clears it.
    /// </summary>
    public Guid ValidationRuleId
    {
        get { return _validationRuleId; }
        set
        {
            if (!value.Equals(Guid.Empty))
                _validationRuleId = value;
        }
    }
    /// <summary>
    /// The getter resolves the rule each time it is read; the setter keeps only value.Id, not the
    /// object.
    /// </summary>
    public ValidationRuleBase ValidationRule
    {
        get
        {
            if (StoredValidationRule != null) return StoredValidationRule;
            else if (_validationRuleId.Equals(Guid.Empty)) return null;
            else return ValidationRulesCollection.GetItem(_validationRuleId);
        }
        set
        {
            if (value == null) _validationRuleId = Guid.Empty;
            else _validationRuleId = value.Id;
        }
    }

    private Guid _formatterId;
    public Guid FormatterId
    {
        get { return _formatterId; }
        set {
            if (!value.Equals(Guid.Empty))
                _formatterId = value;
        }
    }
    /// <summary>
    /// Works like ValidationRule, resolving against FieldFormattersCollection.
    /// </summary>
    public FieldFormatterBase Formatter
    {
        get
        {
            if (StoredFieldFormatter != null) return StoredFieldFormatter;
            else if (_formatterId.Equals(Guid.Empty)) return null;
            else return FieldFormattersCollection.GetItem(_formatterId);
        }
        set
        {
            if (value == null) _formatterId = Guid.Empty;
            else _formatterId = value.Id;
        }
    }

    /// <summary>
    /// An unset id is written as the string form of Guid.Empty.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain;
        XmlElement xe;

        xnMain = base.SaveToXml(xml);

        xe = xml.CreateElement("ValidationRuleId");
        xe.InnerText = ValidationRuleId.ToString();
        xnMain.AppendChild(xe);

        xe = xml.CreateElement("FormatterId");
        xe.InnerText = FormatterId.ToString();
        xnMain.AppendChild(xe);

        return xnMain;
    }

    public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);
        // Both ids go through the property setters, so an empty Guid read here leaves the id
        // already held unchanged.
        ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
        FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
        return this;
    }

    #region Validation

    /// <summary>
    /// The validation rule is required and the formatter optional. Example: an empty field name and
    /// both ids empty give two results: the missing field and the missing rule.
    /// </summary>
    public override List<ValidateResult> Validate()
    {
        List<ValidateResult> results = new();
        if (string.IsNullOrWhiteSpace(ExtractionFieldName))
            results.Add(new("Extractionfield has no valid field set"));
        if (!FormatterId.Equals(Guid.Empty) && Formatter==null)
            results.Add(new("Extractionfield formatter was set but does not exist"));
        if (!ValidationRuleId.Equals(Guid.Empty))
        {
            if (ValidationRule==null)
                results.Add(new("Extractionfield validation rule was set but does not exist"));
        }
        else
        {
            results.Add(new("Extractionfield validation rule must be set"));
        }
        return results;
    }
    #endregion

    #region Copy-paste support

    /// <summary>
    /// While set, this snapshot takes precedence over the id in the ValidationRule getter.
    /// </summary>
    internal ValidationRuleBase StoredValidationRule { get; set; }

    internal FieldFormatterBase StoredFieldFormatter { get; set; }

    //Supports copy-paste
    public override void StoreItems()
    {
        // ValidationRule is read before the snapshot is assigned, so it resolves from the
        // collection (or an existing snapshot); the rule then snapshots its own children.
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
    /// After this the getters fall back to looking up the ids.
    /// </summary>
    public override void UnStoreItems()
    {
        StoredValidationRule?.UnStoreItems();
        StoredValidationRule = null;
        StoredFieldFormatter?.UnStoreItems();
        StoredFieldFormatter = null;
    }

    /// <summary>
    /// Yields children only between StoreItems and UnStoreItems, because only the snapshots are
    /// returned.
    /// </summary>
    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        if (StoredValidationRule != null) yield return StoredValidationRule;
        if (StoredFieldFormatter != null) yield return StoredFieldFormatter;
    }

    public override bool HasComponentId(Guid id)
    {
        return ValidationRuleId == id || FormatterId == id;
    }

    /// <summary>
    /// If both ids equal oldId, both are replaced; a newId of Guid.Empty is ignored by the setters.
    /// </summary>
    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        if (ValidationRuleId == oldId) ValidationRuleId = newId;
        if (FormatterId == oldId) FormatterId = newId;
    }
    #endregion
}
