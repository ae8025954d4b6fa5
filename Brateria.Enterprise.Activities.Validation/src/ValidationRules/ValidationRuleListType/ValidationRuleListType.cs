using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using DatabasesCollection = Brateria.Enterprise.Activities.Extraction.Settings.DatabasesCollection;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType
{
    /// <summary>
    /// Base for list rule types. It writes an empty ListTypeObject element, loads nothing and keeps
    /// no components. Subclasses append their own settings to that element and supply the values
    /// through GenerateValues.
    /// </summary>
    [Serializable]
    public abstract class ValidationRuleListTypeBase: IMigrate, IItemsCopyPaste
    {
        // Stores all components (e.g. databases) used in this ruletype
        private List<IItemsCopyPaste> _storedComponents;

        /// <summary>
        /// Starts non-null, and the subclasses add to it directly. The list GenerateValues returns
        /// is usually this same instance, so callers share it with the rule.
        /// </summary>
        public List<ValidationListItem> ValuesList { get; set; } = new List<ValidationListItem>();

        public abstract List<ValidationListItem> GenerateValues(WorkflowDocument doc, IDocumentProcess docProcess, bool allowEmpty);

        #region ISettingsBase Members
        /// <summary>
        /// Save ruletype as XML
        /// </summary>
        /// <param name="xml">The XMLDocument object</param>
        /// <returns>XMLElement containing the ListTypeObject node.</returns>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            var elTypeObject = xml.CreateElement("ListTypeObject");

            return elTypeObject;
        }

        /// <summary>
        /// Load ruletype settings from XML
        /// </summary>
        /// <param name="xnMain">The XmlNode to load from</param>
        /// <param name="optional">Indicates if this node is optional</param>
        /// <returns>This instance</returns>
        public virtual ValidationRuleListTypeBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            return this;
        }
        #endregion

        #region IMigrate Members
        /// <summary>
        /// Migrate object version
        /// </summary>
        /// <param name="migration">The migration parameters</param>
        public virtual void Migrate(ConfigMigration migration)
        {
            // no migration needed here yet...
        }
        #endregion

        #region IValidate ValidateRule
        /// <summary>
        /// Validate the configuration settings
        /// </summary>
        public virtual List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();

            return results;
        }
        #endregion

        #region IItemsCopyPaste
        /// <summary>
        /// Access the stored components
        /// </summary>
        protected List<IItemsCopyPaste> StoredComponents
        {
            get
            {
                // Created lazily. UnStoreItems sets the field back to null, so the list only comes
                // back when something reads this property again.
                if (_storedComponents == null) {
                    _storedComponents = new List<IItemsCopyPaste>(); 
                }
                return _storedComponents;
            }
        }

        /// <summary>
        /// Stores all components in this object (the base class doesn't use any)
        /// </summary>
        public virtual void StoreItems()
        {
        }

        /// <summary>
        /// Clears the stored components
        /// </summary>
        public virtual void UnStoreItems()
        {
            // Setting the field to null, rather than only clearing it, makes GetChildComponents
            // yield nothing until components are stored again.
            _storedComponents?.Clear();
            _storedComponents = null;
        }

        /// <summary>
        /// Update all components to align with the new database
        /// </summary>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <summary>
        /// Get all child components
        /// </summary>
        public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // Reads the field, not StoredComponents, so that enumerating children never creates an
            // empty list as a side effect.
            if (_storedComponents != null) {
                foreach (IItemsCopyPaste component in _storedComponents) {
                    yield return component;
                }
            }
        }

        /// <summary>
        /// Check whether this ruletypelist has at least one instance of the specified component id
        /// </summary>
        public virtual bool HasComponentId(Guid id)
        {
            return false;
        }

        /// <summary>
        /// Replace all instances of the old id with the new id
        /// </summary>
        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
        }
        #endregion
    }

    /// <summary>
    /// A validation rule list type that is based on a dictionary
    /// </summary>
    [Serializable]
    public class ValidationRuleListTypeDict : ValidationRuleListTypeBase
    {
        private Guid _dictionaryId;

        /// <summary>
        /// Static, so one handler set is shared by every dictionary rule. With several handlers
        /// attached, the delegate call returns the last handler's result.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDatabase;

        #region Settings
        /// <summary>
        /// The dictionary id
        /// </summary>
        public Guid DictionaryId
        {
            get { return _dictionaryId; }
            set {
                // Guid.Empty is ignored, so this property can never clear the id. Only assigning
                // null to Dictionary resets it to empty. Loading an empty id, or replacing with
                // Guid.Empty, keeps the current id.
                if (!value.Equals(Guid.Empty)) {
                    _dictionaryId = value; 
                }
            }
        }
        #endregion
        #region Other Properties
        /// <summary>
        /// Resolution order is: the first stored Dictionary component (held for copy/paste), then
        /// the GetDatabase handler, then DatabasesCollection. It is re-resolved on every read, so
        /// repeated reads may do repeated lookups.
        /// </summary>
        public Dictionary Dictionary {
            get {
                if (_dictionaryId.Equals(Guid.Empty)) {
                    return null; 
                }

                // Try to find dictionary in stored components
                var storedDictionary = StoredComponents.OfType<Dictionary>().FirstOrDefault();
                if (storedDictionary != null) {
                    return storedDictionary; 
                }

                // Use a "GetDatabase" delegate handler if one is implemented in 'client' framework
                if (GetDatabase != null) {
                    // When a handler is attached, DatabasesCollection is never consulted, even if
                    // the handler returns null or something that is not a Dictionary.
                    return GetDatabase(_dictionaryId) as Dictionary; 
                }

                return DatabasesCollection.GetItem(_dictionaryId) as Dictionary;
            }
            set {
                if (value == null) {
                    _dictionaryId = Guid.Empty; 
                }
                else {
                    _dictionaryId = value.Id;
                }
            }
        }
        #endregion

        /// <summary>
        /// Load all values from the selected dictionary
        /// </summary>
        /// <returns>A list containing all loaded values from the dictionary</returns>
        public override List<ValidationListItem> GenerateValues(WorkflowDocument doc, IDocumentProcess docProcess, bool allowEmpty)
        {
            // Refresh only when ValuesList is not already set
            if (ValuesList == null || !ValuesList.Any()) {
                // Values are cached in ValuesList. Once it holds anything, including the empty
                // entry added below, later dictionary changes are not picked up. A dictionary with
                // no entries and allowEmpty false is reloaded on every call.
                ValuesList = new List<ValidationListItem>();
                // Requires the dictionary to resolve. A null Dictionary fails here. Validate
                // reports that case as a configuration error.
                Dictionary.LoadDataList();
                
                if (Dictionary.IsReplaceValues) {
                    foreach (var d in Dictionary.DictionaryDataList) {
                        // Keys are de-duplicated case-insensitively and the first one wins. For
                        // example, "abc" followed by "ABC" keeps only "abc".
                        if (!ValuesList.Any(p => p.DisplayValue.Equals(d.Key, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            ValuesList.Add(new ValidationListItem(d.Key, d.ReplaceValue));
                        }
                    }
                }
                else {
                    foreach (var d in Dictionary.DictionaryDataList) {
                        if (!ValuesList.Any(p => p.DisplayValue.Equals(d.Key, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            ValuesList.Add(new ValidationListItem(d.Key, d.Key));
                        }
                    }
                }
            }

            if (allowEmpty) {
                // The check stops repeated calls on the reused list from inserting a second empty
                // entry. The empty choice always goes to position 0.
                if (!ValuesList.Any(p=>p.Value == ""))
                {
                    ValuesList.Insert(0, new ValidationListItem(""));
                }
            }

            return ValuesList;
        }

        #region ISettingsBase Members
        /// <summary>
        /// Save ruletype as XML
        /// </summary>
        /// <param name="xml">The XMLDocument object</param>
        /// <returns>XMLElement containing the ListTypeObject node.</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var elTypeObject = base.SaveToXml(xml);

            var elDictionaryId = xml.CreateElement("DictionaryId");
            elDictionaryId.InnerText = DictionaryId.ToString();
            elTypeObject.AppendChild(elDictionaryId);

            return elTypeObject;
        }

        /// <summary>
        /// Load ruletype settings from XML
        /// </summary>
        /// <param name="xnMain">The XmlNode to load from</param>
        /// <param name="optional">Indicates if this node is optional</param>
        /// <returns>This instance</returns>
        public override ValidationRuleListTypeBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // A missing or empty id leaves DictionaryId unchanged, because the setter ignores
            // Guid.Empty.
            DictionaryId = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);

            return this;
        }
        #endregion

        #region IValidate ValidateRule
        /// <summary>
        /// Validate the configuration settings
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();

            if (Dictionary == null) {
                results.Add(new ValidateResult("List validation rule has invalid dictionary")); 
            }

            return results;
        }
        #endregion

        #region IItemsCopyPaste
        /// <summary>
        /// Stores all components in this object
        /// </summary>
        public override void StoreItems()
        {
            if (Dictionary != null) {
                // The loaded entries are dropped before storing, so the stored copy carries only
                // settings. GenerateValues reloads them through LoadDataList.
                Dictionary.DictionaryDataList = null;
                if (!StoredComponents.Contains(Dictionary)) {
                    StoredComponents.Add(Dictionary);
                }
            }
        }

        /// <summary>
        /// Check whether this ruletypelist has at least one instance of the specified component id
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            // While no dictionary is set, this also matches Guid.Empty.
            return DictionaryId.Equals(id);
        }

        /// <summary>
        /// Replace all instances of the old id with the new id
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (DictionaryId.Equals(oldId)) {
                // A newId of Guid.Empty is ignored by the setter, so the old id stays.
                DictionaryId = newId;
            }
        }
        #endregion
    }

    /// <summary>
    /// A validation rule list type that is based on the alternatives of a field
    /// </summary>
    [Serializable]
    public class ValidationRuleListTypeField : ValidationRuleListTypeBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ValidationRuleListTypeField()
        {
            ValuesList = new List<ValidationListItem>();
        }

        #region Settings
        /// <summary>
        /// The name of the field
        /// </summary>
        public string FieldName { get; set; }
        #endregion

        /// <summary>
        /// Load all values from the alternatives of the selected field
        /// </summary>
        /// <returns>A list containing all loaded values from the field</returns>
        public override List<ValidationListItem> GenerateValues(WorkflowDocument doc, IDocumentProcess docProcess, bool allowEmpty)
        {
            // The field is looked up by name, case-insensitively, first in the document and then
            // in the process; the first match wins. doc must be non-null. The error is thrown only
            // when neither has the field.
            IExtractionResult field = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(FieldName, StringComparison.InvariantCultureIgnoreCase));
            if (field == null && docProcess != null) {
                field = docProcess.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(FieldName, StringComparison.InvariantCultureIgnoreCase));
            }
            if (field == null) {
                throw new Exception($"List validation rule field '{FieldName}' does not exist in this document"); 
            }

            // Generate the list of values from the field alternatives
            ValuesList.Clear();
            foreach (IAlternative alt in field.Alternatives.Where(p => !string.IsNullOrWhiteSpace(p.Value))) {
                ValuesList.Add(new ValidationListItem(alt.DisplayValue, alt.Value));
            }

            if (allowEmpty) {
                if (!ValuesList.Any(p => p.Value == "")) {
                    ValuesList.Insert(0, new ValidationListItem(""));
                }
            }

            return ValuesList;
        }

        #region ISettingsBase Members
        /// <summary>
        /// Save ruletype as XML
        /// </summary>
        /// <param name="xml">The XMLDocument object</param>
        /// <returns>XMLElement containing the ListTypeObject node.</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var elTypeObject = base.SaveToXml(xml);

            var elFieldName = xml.CreateElement("FieldName");
            elFieldName.InnerText = FieldName;
            elTypeObject.AppendChild(elFieldName);

            return elTypeObject;
        }

        /// <summary>
        /// Load ruletype settings from XML
        /// </summary>
        /// <param name="xnMain">The XmlNode to load from</param>
        /// <param name="optional">Indicates if this node is optional</param>
        /// <returns>This instance</returns>
        public override ValidationRuleListTypeBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            FieldName = SettingsLoader.LoadString(xnMain, "FieldName", optional);

            return this;
        }
        #endregion
    }

    /// <summary>
    /// A validation rule list type that contains its own validation rules
    /// </summary>
    [Serializable]
    public class ValidationRuleListTypeFixed : ValidationRuleListTypeBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ValidationRuleListTypeFixed()
        {
            ValuesList = new List<ValidationListItem>();
        }

        #region Settings
        /// <summary>
        /// Indicates if the values are stored as display value and replace value pairs
        /// </summary>
        public bool IsReplaceValues { get; set; }
        #endregion

        /// <summary>
        /// The values come only from settings (LoadFromXml). The empty entry is added to a copy of
        /// ValuesList, so SaveToXml writes only the configured values.
        /// </summary>
        public override List<ValidationListItem> GenerateValues(WorkflowDocument doc, IDocumentProcess docProcess, bool allowEmpty)
        {
            if (allowEmpty) {
                if (!ValuesList.Any(p=>p.Value == ""))
                {
                    var values = new List<ValidationListItem>(ValuesList);
                    values.Insert(0, new ValidationListItem(""));
                    return values;
                }
            }
            return ValuesList;
        }

        #region ISettingsBase Members
        /// <summary>
        /// Save ruletype as XML
        /// </summary>
        /// <param name="xml">The XMLDocument object</param>
        /// <returns>XMLElement containing the ListTypeObject node.</returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var elTypeObject = base.SaveToXml(xml);

            var elIsReplaceValues = xml.CreateElement("IsReplaceValues");
            elIsReplaceValues.InnerText = IsReplaceValues.ToString();
            elTypeObject.AppendChild(elIsReplaceValues);

            var elValues = xml.CreateElement("Values");
            foreach (var item in ValuesList) {
                var elValue = xml.CreateElement("value");
                if (IsReplaceValues) {
                    // Replace pairs are stored as "display|value". LoadFromXml splits on '|' and
                    // takes parts 0 and 1, so a '|' inside the display value shifts the split. For
                    // example, "A|B|C" loads as display "A" and value "B".
                    elValue.InnerText = $"{item.DisplayValue}|{item.Value}";
                }
                else {
                    elValue.InnerText = item.Value;
                }
                elValues.AppendChild(elValue);
            }
            elTypeObject.AppendChild(elValues);

            return elTypeObject;
        }

        /// <summary>
        /// Load ruletype settings from XML
        /// </summary>
        /// <param name="xnMain">The XmlNode to load from</param>
        /// <param name="optional">Indicates if this node is optional</param>
        /// <returns>This instance</returns>
        public override ValidationRuleListTypeBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            IsReplaceValues = SettingsLoader.LoadBoolean(xnMain, "IsReplaceValues", optional);
            // Loaded values are appended to the existing ValuesList, not replacing it.
            var valueNodes = xnMain.SelectNodes("Values/value");
            foreach (XmlNode item in valueNodes) {
                if (IsReplaceValues) {
                    // With IsReplaceValues, every stored value must contain '|'. Otherwise index 1
                    // does not exist.
                    ValuesList.Add(new ValidationListItem(item.InnerText.Split('|')[0], item.InnerText.Split('|')[1]));
                }
                else {
                    ValuesList.Add(new ValidationListItem(item.InnerText));
                }
            }

            return this;
        }
        #endregion
    }
}
