/*
 * Describes one field of an API import (name, default, flags, field type and an optional
 * validation rule) and writes itself to XML and reads itself back. The rule is held as an id and
 * looked up on demand through a static event that every instance shares, unless a copy of the rule
 * has been stored. GetChildComponents yields only that stored copy, which StoreItems fills and
 * UnStoreItems clears.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures;

[Serializable]
public class ApiImportField : IItemsCopyPaste
{
    /// <summary>
    /// Guid.Empty means no rule; the ValidationRuleId setter cannot clear it, only assigning null
    /// to ValidationRule does.
    /// </summary>
    private Guid _validationRuleId;

    public ApiImportField()
    {
        Id = Guid.NewGuid();
        FieldType = FieldTypes.Batch;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DefaultValue { get; set; }
    public string? Description { get; set; }
    public bool IsRequired { get; set; }
    public bool IsReadOnly { get; set; }
    public FieldTypes FieldType { get; set; }


    [NotMapped]
    public Guid ValidationRuleId
    {
        get => _validationRuleId;

        set
        {
            // An empty id is ignored rather than clearing the current one.
            if (!value.Equals(Guid.Empty))
                _validationRuleId = value;
        }
    }


    [NotMapped]
    public IValidationRule ValidationRule
    {
        // Lookup order: a stored copy wins, then an empty id gives null, then the static event
        // resolves the id; with no subscriber the result is null.
        get
        {
            if (StoredValidationRule != null)
                return StoredValidationRule;

            if (_validationRuleId == Guid.Empty)
                return null;

            return GetValidationRule?.Invoke(_validationRuleId);
        }
        set
        {
            if (value == null)
            {
                _validationRuleId = Guid.Empty;
                StoredValidationRule = null;
                return;
            }

            _validationRuleId = value.Id;

            // The instance is kept only when no resolver is subscribed; otherwise just its id is
            // kept and later reads go through the event.
            if (GetValidationRule == null)
                StoredValidationRule = value;
        }
    }

    /// <summary>
    /// Static, so one subscriber resolves rule ids for every field.
    /// </summary>
    public static event Func<Guid, IValidationRule> GetValidationRule;

    public XmlElement SaveToXml(XmlDocument xml)
    {
        // Id is not written, and LoadFromXml does not read it, so a loaded field keeps the Id its
        // constructor generated.
        var xnMain = xml.CreateElement("ApiImportField");
        XmlElement xn;

        xn = xml.CreateElement("Name");
        xn.InnerText = Name;
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("Description");
        xn.InnerText = Description;
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("DefaultValue");
        xn.InnerText = DefaultValue;
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("IsRequired");
        xn.InnerText = IsRequired.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("IsReadOnly");
        xn.InnerText = IsReadOnly.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("ValidationRuleId");
        xn.InnerText = ValidationRuleId.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("FieldType");
        // Written as the enum's integer value, which LoadFromXml reads back with LoadInteger.
        xn.InnerText = ((int)FieldType).ToString();
        xnMain.AppendChild(xn);

        return xnMain;
    }

    public ApiImportField LoadFromXml(XmlNode xn, bool optional)
    {
        Name = SettingsLoader.LoadString(xn, "Name", optional);
        Description = SettingsLoader.LoadString(xn, "Description", optional);
        DefaultValue = SettingsLoader.LoadString(xn, "DefaultValue", optional);
        IsRequired = SettingsLoader.LoadBoolean(xn, "IsRequired", optional);
        IsReadOnly = SettingsLoader.LoadBoolean(xn, "IsReadOnly", optional);
        ValidationRuleId = SettingsLoader.LoadGuid(xn, "ValidationRuleId", optional);
        FieldType = (FieldTypes)SettingsLoader.LoadInteger(xn, "FieldType", optional);

        return this;
    }

    internal IValidationRule StoredValidationRule { get; set; }

    public void StoreItems()
    {
        // Snapshots the resolved rule so it no longer depends on the event, then lets the rule
        // store its own children.
        if (ValidationRule != null)
        {
            StoredValidationRule = ValidationRule;
            StoredValidationRule.StoreItems();
        }
    }
    public void UnStoreItems()
    {
        StoredValidationRule?.UnStoreItems();
        StoredValidationRule = null;
    }

    public void UpdateFromStored(RulePasteLogic logic)
    {

    }

    public IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        if (StoredValidationRule != null)
            yield return StoredValidationRule;
    }


    public bool HasComponentId(Guid id)
    {
        if (ValidationRule != null && ValidationRule.Id == id)
            return true;

        return false;
    }

    public void ReplaceComponentId(Guid oldId, Guid newId)
    {
        if (ValidationRule != null && ValidationRule.Id == oldId)
        {
            // Renames the stored copy too, so a later read through the getter returns a rule that
            // carries newId.
            if (StoredValidationRule != null)
                StoredValidationRule.Id = newId;
            // Written directly, bypassing the ValidationRuleId setter.
            _validationRuleId = newId;
        }
    }
}
