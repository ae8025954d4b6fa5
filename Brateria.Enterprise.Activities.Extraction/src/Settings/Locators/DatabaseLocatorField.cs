/*
 * Describes one field of a database locator: its name, search weight and flags, and the validation
 * rule and formatter it refers to by Id. Rules and formatters are resolved on each read through
 * the static GetValidationRule and GetFieldFormatter events, unless StoreItems has first kept the
 * resolved objects, which then take precedence. SaveToXml and LoadFromXml write and read the same
 * child elements under a Field element. Validate reports Ids that are set but do not resolve, and
 * the component-Id methods let callers find and remap those references.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class DatabaseLocatorField : IDatabaseLocatorField
    {
        /// <summary>
        /// These handlers map an Id to its rule or formatter; the ValidationRule and Formatter
        /// getters invoke them whenever nothing is stored and the Id is not Guid.Empty, so a
        /// handler must be attached before such a read.
        /// </summary>
        public static event Func<Guid, IValidationRule> GetValidationRule;
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;

        public static event Action<IValidationRule, bool> ValidationRuleAddItemGlobal;

        public static event Action<IValidationRule> ValidationRuleReplaceItemGlobal;

        public static event Action<IFieldFormatter, bool> FormatterAddItemGlobal;

        public static event Action<IFieldFormatter> FormatterReplaceItemGlobal;


        public Guid Id { get; set; }


        public string Name { get; set; }

        public double Weight { get; set; }
        /// <summary>
        /// Turning IsSearch off also resets Weight to 0, so a field that is not searched carries no
        /// weight; turning it back on does not restore the previous weight.
        /// </summary>
        private bool _isSearch;
        public bool IsSearch
        {
            get { return _isSearch; }
            set
            {
                _isSearch = value;
                if (!_isSearch)
                {
                    Weight = 0;
                }
            }
        }

        public bool IsReplaceValue { get; set; }

        public bool IsSingleLine { get; set; }

        public bool IsWholeWord { get; set; }
        private Guid _validationRuleId;
        public Guid ValidationRuleId
        {
            get { return _validationRuleId; }
            set
            {
                // Guid.Empty is ignored, so this setter can set or change the rule Id but never
                // clear it; only assigning null to ValidationRule clears it.
                if (!value.Equals(Guid.Empty))
                {
                    _validationRuleId = value;
                }
            }
        }

        public IValidationRule ValidationRule
        {
            // Lookup order: a rule kept by StoreItems wins, then an unset Id gives null, and only
            // then is the GetValidationRule handler asked.
            get
            {
                if (StoredValidationRule != null)
                {
                    return StoredValidationRule;
                }
                if (_validationRuleId.Equals(Guid.Empty))
                {
                    return null;
                }
                return GetValidationRule(_validationRuleId);
            }
            set
            {
                // Only the Id is kept, not the object, and a stored rule still takes precedence in
                // the getter after this assignment.
                if (value == null)
                {
                    _validationRuleId = Guid.Empty;
                    return;
                }
                _validationRuleId = value.Id;
            }
        }
        private Guid _formatterId;
        public Guid FormatterId
        {
            get { return _formatterId; }
            set
            {
                // As with ValidationRuleId, Guid.Empty is ignored, so clearing goes through
                // assigning null to Formatter.
                if (!value.Equals(Guid.Empty))
                {
                    _formatterId = value;
                }
            }
        }

        public IFieldFormatter Formatter
        {
            // Resolved in the same order as ValidationRule: stored formatter, then null for an
            // unset Id, then the GetFieldFormatter handler.
            get
            {
                if (StoredFieldFormatter != null)
                {
                    return StoredFieldFormatter;
                }
                if (_formatterId.Equals(Guid.Empty))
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
                    return;
                }
                _formatterId = value.Id;
            }
        }
        public int GroupIndex { get; set; }


        public DatabaseLocatorField()
        { }
        /// <summary>
        /// With true the field gets a fresh Id and is searched and replaced; the parameterless form
        /// leaves Id as Guid.Empty and every flag false.
        /// </summary>
        public DatabaseLocatorField(bool initializeDefaults)
        {
            if (initializeDefaults)
            {
                this.IsSearch = true;
                this.IsReplaceValue = true;
                this.Id = System.Guid.NewGuid();
            }
        }
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // Each child element name matches the key LoadFromXml reads, so the two methods must
            // change together; an unset rule or formatter Id is written as the text of Guid.Empty.
            XmlElement xmlEntityTag = xml.CreateElement("Field");
            XmlElement xmlEntityChildTag = xml.CreateElement("Id"); xmlEntityChildTag.InnerText = this.Id.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("Name"); xmlEntityChildTag.InnerText = this.Name; xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("IsReplaceValue"); xmlEntityChildTag.InnerText = this.IsReplaceValue.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("IsSearch"); xmlEntityChildTag.InnerText = this.IsSearch.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("IsSingleLine"); xmlEntityChildTag.InnerText = this.IsSingleLine.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("IsWholeWord"); xmlEntityChildTag.InnerText = this.IsWholeWord.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("Weight"); xmlEntityChildTag.InnerText = this.Weight.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("ValidationRuleId"); xmlEntityChildTag.InnerText = this.ValidationRuleId.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("FormatterId"); xmlEntityChildTag.InnerText = this.FormatterId.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            xmlEntityChildTag = xml.CreateElement("GroupIndex"); xmlEntityChildTag.InnerText = this.GroupIndex.ToString(); xmlEntityTag.AppendChild(xmlEntityChildTag);
            return xmlEntityTag;
        }

        public virtual IDatabaseLocatorField LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The same optional flag is passed to every SettingsLoader call, and the method
            // returns this so the loaded field can be used directly.
            this.Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            this.Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            this.IsReplaceValue = SettingsLoader.LoadBoolean(xnMain, "IsReplaceValue", optional);
            // Weight is read after IsSearch, so the saved weight is kept as loaded; reading it
            // first would let the IsSearch setter zero it when the flag is false.
            this.IsSearch = SettingsLoader.LoadBoolean(xnMain, "IsSearch", optional);
            this.IsSingleLine = SettingsLoader.LoadBoolean(xnMain, "IsSingleLine", optional);
            this.IsWholeWord = SettingsLoader.LoadBoolean(xnMain, "IsWholeWord", optional);
            this.Weight = SettingsLoader.LoadDouble(xnMain, "Weight", optional);
            // Because these setters ignore Guid.Empty, an empty Id in the XML leaves whatever Id
            // the object already held.
            this.ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
            this.FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            this.GroupIndex = SettingsLoader.LoadInteger(xnMain, "GroupIndex", optional);
            return this;
        }

        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            // An error is added only when an Id is set but resolution, stored object or handler,
            // yields null; an unset Id is never an error, and an empty list means the field is
            // valid.
            var erroritems =
                    new List<ValidateResult>();
            if (!this.FormatterId.Equals(Guid.Empty) && Formatter == null)
            {
                erroritems.Add(new ValidateResult("Extractionfield formatter was set but does not exist"));
            }
            if (!this.ValidationRuleId.Equals(Guid.Empty) && ValidationRule == null)
            {
                erroritems.Add(new ValidateResult("Filtering validation rule was set but does not exist"));
            }
            return erroritems;
        }
        protected IValidationRule StoredValidationRule { get; set; }

        protected IFieldFormatter StoredFieldFormatter { get; set; }

        /// <summary>
        /// Resolves rule and formatter once, keeps them and lets each store its own items;
        /// afterwards the getters return these objects without calling the handlers, and
        /// GetChildComponents yields them.
        /// </summary>
        public virtual void StoreItems()
        {
            if (ValidationRule != null)
            {
                this.StoredValidationRule = this.ValidationRule;
                this.StoredValidationRule.StoreItems();
            }
            if (Formatter != null)
            {
                this.StoredFieldFormatter = this.Formatter;
                this.StoredFieldFormatter.StoreItems();
            }
        }

        public virtual void UnStoreItems()
        {
            // Each child first undoes its own store, then the reference is dropped so the getters
            // resolve by Id again.
            StoredValidationRule?.UnStoreItems();
            StoredValidationRule = null;
            StoredFieldFormatter?.UnStoreItems();
            StoredFieldFormatter = null;
        }
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <summary>
        /// Yields only stored children, so it yields nothing before StoreItems; the rule always
        /// comes before the formatter.
        /// </summary>
        public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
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

        public virtual bool HasComponentId(Guid id)
        {
            // Passing Guid.Empty matches any field whose rule or formatter Id is unset.
            return ValidationRuleId == id || FormatterId == id;
        }

        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // Both Ids are checked, so one call remaps both when they share oldId; a newId of
            // Guid.Empty is dropped by the setters and the old Id stays.
            if (ValidationRuleId == oldId) ValidationRuleId = newId;
            if (FormatterId == oldId) FormatterId = newId;
        }
    }
}
