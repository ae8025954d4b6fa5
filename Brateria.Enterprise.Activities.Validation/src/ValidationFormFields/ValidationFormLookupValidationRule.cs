/*
 * Links a lookup button to a validation rule by its Guid and persists that id as XML.
 * ValidationRule resolves the id to a ValidationRuleLookup. It first uses a copy captured by
 * StoreItems, then a handler of the static GetValidationRule event, then
 * ValidationRulesCollection. StoreItems and UnStoreItems bracket a copy-paste, and while a rule is
 * stored GetChildComponents also reports it. Validate reports a missing selection or an id that
 * does not resolve.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormLookupValidationRule : ValidationFormLookupBase
{
    private Guid _validationRuleId;

    /// <summary>
    /// This event is static, so one handler serves every instance; with several subscribers, only
    /// the last handler's return value is used.
    /// </summary>
    public static event Func<Guid, IValidationRule> GetValidationRule;

    public Guid ValidationRuleId
    {
        get => _validationRuleId;
        set
        {
            // Guid.Empty is ignored, so this property cannot clear the id and loading an empty id
            // keeps the old one; setting ValidationRule to null is the way to clear it.
            if (!value.Equals(Guid.Empty))
            {
                _validationRuleId = value;
            }
        }
    }

    /// <summary>
    /// When stored this property will return the stored items.
    /// Otherwise returns the current items.
    /// </summary>
    public ValidationRuleLookup ValidationRule
    {
        get
        {
            if (StoredValidationRule != null)
            {
                // A stored rule of any other ValidationRuleBase type yields null through the as
                // cast.
                return StoredValidationRule as ValidationRuleLookup;
            }
            if (_validationRuleId.Equals(Guid.Empty))
            {
                return null;
            }
            if (GetValidationRule != null)
            {
                // A rule that is found but is not a ValidationRuleLookup also comes back as null,
                // here and below.
                return GetValidationRule(_validationRuleId) as ValidationRuleLookup;
            }
            
            return ValidationRulesCollection.GetItem(_validationRuleId) as ValidationRuleLookup;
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
    /// Saves this validationformbaseitem component to the xml file specified.
    /// The xml that belongs to this component is created as the first child.
    /// </summary>
    /// <param name="xml"></param>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var xnxMain = base.SaveToXml(xml);

        XmlElement xn = xml.CreateElement("ValidationRuleId");
        xn.InnerText = ValidationRuleId.ToString();
        xnxMain.AppendChild(xn);
        
        return xnxMain;
    }

    /// <summary>
    /// Loads the component from the node in the specified xml file.
    /// </summary>
    /// <param name="xnMain"></param>
    /// <returns></returns>
    public override ValidationFormLookupBase LoadFromXml(XmlNode xnMain, bool optional)
    {
        // Variables loaded from base
        base.LoadFromXml(xnMain, optional);
        
        ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var result = new List<ValidateResult>();
        
        if (ValidationRuleId.Equals(Guid.Empty))
        {
            result.Add(new ValidateResult("ValidationRule lookup button has no validation rule selected"));
        }

        // Also true when the id resolves to a rule of another type, because ValidationRule then
        // returns null.
        if (!ValidationRuleId.Equals(Guid.Empty) && ValidationRule == null)
        {
            result.Add(new ValidateResult("ValidationRule lookup button has a validation rule selected, but it doesn't exist"));
        }

        return result;
    }

    public override bool HasComponentId(Guid id)
    {
        // Only the referenced rule counts as a component of this lookup.
        return ValidationRuleId.Equals(id);
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        if (ValidationRuleId.Equals(oldId))
        {
            // A newId of Guid.Empty leaves the id unchanged, because the setter ignores it.
            ValidationRuleId = newId;
        }
    }

    #region StoreItems
    
    /// <summary>
    /// Set by StoreItems and cleared by UnStoreItems; while it is set, ValidationRule returns it
    /// instead of looking the id up.
    /// </summary>
    internal ValidationRuleBase StoredValidationRule { get; set; }
    
    public override void StoreItems()
    {
        if (ValidationRule != null)
        {
            // The captured rule then stores its own items too, so the whole chain is held for
            // pasting.
            StoredValidationRule = ValidationRule;
            StoredValidationRule.StoreItems();
        }
    }

    public override void UnStoreItems()
    {
        StoredValidationRule?.UnStoreItems();
        // Cleared after the rule unstores its items, so ValidationRule goes back to resolving the
        // id.
        StoredValidationRule = null;
    }

    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        foreach (var childComponent in base.GetChildComponents())
        {
            yield return childComponent;
        }
        // The stored rule is listed only between StoreItems and UnStoreItems.
        if (StoredValidationRule != null)
        {
            yield return StoredValidationRule;
        }
    }

    #endregion
}
