using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using IGuidIdentified = Brateria.Enterprise.Common.Interfaces.IGuidIdentified;

namespace Brateria.Enterprise.Activities.Extraction.Settings
{

    /// <summary>
    /// Extraction field definition
    /// </summary>
    [Serializable]
    public class ExtractionField : IExtractionField, IValidate, IItemsCopyPaste
    {
        TargetTypes _targetType;
        Guid _locatorFieldId;
        Guid _locatorId;

        /// <summary>
        /// Custom GetLocator implemention, when defined the extraction field no loger uses the default LocatorsCollection to find locators
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        /// <summary>
        /// Constructor
        /// </summary>
        public ExtractionField()
        {
            // field always returns an item ergo equal to not a table
            AlternativeIndex = 1;

            // field is disabled by default
            SearchType = SearchTypes.Disabled;

        }

        /// <summary>
        /// Field id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Field name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Field description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Field is required
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// Maximum number of alternatives of the field item returned in a table
        /// </summary>
        public int MaxAlternatives { get; set; }

        /// <summary>
        /// Start index of the field item returned in a table
        /// </summary>
        public int AlternativeIndex { get; set; }

        /// <summary>
        /// No duplicate values in the table
        /// </summary>
        public bool DistinctValues { get; set; }

        /// <summary>
        /// Merge multiple alternatives of the field item returned in a table into one
        /// </summary>
        public bool MergeAlternatives { get; set; }

        /// <summary>
        /// Field type depending on the searchtype
        /// </summary>
        public FieldTypes FieldType { get; set; }

        /// <summary>
        /// Fixed value, direct set when SearchType equals Fixed, amount when set in variable or field
        /// </summary>
        public string FixedValue { get; set; }

        /// <summary>
        /// Default value
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Determines where the extraction engine places field values after retrieval, depends on the fieldtype and locatortype of linked locator
        /// </summary>
        public TargetTypes TargetType
        {
            // Reading this property overwrites the stored value with Variable whenever no table
            // locator resolves. A table target set while the link is missing is therefore lost for
            // good, even if a table locator is linked later.
            get
            {
                // always defaulted to variable after none variable type has been destroyed by loosing locator with fields type
                if (Locator == null || Locator.LocatorType != LocatorTypes.TableLocator)
                    _targetType = TargetTypes.Document;

                // Returns Variable unless a table locator is linked.
                return _targetType;
            }
            // The setter stores any value without checking it. The check only happens on read, so
            // SaveToXml and CompareField always see the corrected value.
            set => _targetType = value;
        }

        /// <summary>
        /// Field data type for new element.Value in FreeMLS scripting
        /// </summary>
        public FieldDataTypes FieldDataType { get; set; }

        /// <summary>
        /// Determines where the extraction engine gets its value from
        /// </summary>
        public SearchTypes SearchType { get; set; }

        /// <summary>
        /// Resets all locator related search settings, removing linkages
        /// </summary>
        /// <param name="searchType"></param>
        public void SetSearchType(SearchTypes searchType)
        {
            // do nothing when no change
            if (SearchType == searchType)
                return;

            // set search type
            SearchType = searchType;

            // no locator
            LocatorId = Guid.Empty;

            // only for tables
            if (searchType == SearchTypes.SearchTable)
            {
                // These values reset the alternative settings to MaxAlternatives 0, index 1 and no
                // merging. With MaxAlternatives at 0 and no merging, IsTable is true.
                MaxAlternatives = 0;
                AlternativeIndex = 1;
                MergeAlternatives = false;
            }

            // no importfield
            FixedValue = null;
        }

        /// <summary>
        /// Locator field of the paired locator
        /// </summary>
        public Guid LocatorFieldId
        {
            // Returns the stored id even when the linked locator has no field with that id.
            get => _locatorFieldId;
            // An empty Guid is ignored here too. Only LocatorField = null resets the id to empty.
            set
            {
                // only set value if non empty
                if (value.Equals(Guid.Empty) == false)
                    _locatorFieldId = value;
            }
        }

        /// <summary>
        /// Paired locator field of the paired locator
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ILocatorField LocatorField
        {
            // Types are tested in this order and the first match wins, so a derived locator type
            // must be tested before its base type. Only the locator field id is matched, not the
            // locator id.
            get
            {
                // table
                if (Locator is TableLocator)
                    return (Locator as TableLocator).TableLocatorFields.FirstOrDefault(p => p.Id == _locatorFieldId);

                // mail header locator
                if (Locator is MailHeaderLocator)
                    return (Locator as MailHeaderLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // zone
                if (Locator is ZoneLocator)
                    return (Locator as ZoneLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // database
                if (Locator is DatabaseLocator)
                    return (Locator as DatabaseLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // trainable
                if (Locator is TrainableLocator)
                    return (Locator as TrainableLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // invoice
                if (Locator is InvoiceLocator)
                    return (Locator as InvoiceLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // funtion file
                if (Locator is FunctionFileLocator)
                    return (Locator as FunctionFileLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // classification (legacy entry, no longer used with v2)
                if (Locator is ClassLocator)
                    return (Locator as ClassLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // selectionlist model (v2) results (populated during transform)
                if (Locator is SelectionListModelLocator)
                    return (Locator as SelectionListModelLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // onnx classifier results (stored as ClassificationLocatorItem)
                if (Locator is OnnxClassifierLocator)
                    return (Locator as OnnxClassifierLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // selectionlist results
                if (Locator is SelectionListLocator)
                    return (Locator as SelectionListLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // NLP
                if (Locator is NlpLocator)
                    return (Locator as NlpLocator).Fields?.FirstOrDefault(p => p.Id == _locatorFieldId);

                // No locator, or a locator type not listed above, yields null. For the search
                // types that need a locator field, Validate reports that as an error.
                return null;
            }
            // A null value writes Guid.Empty straight into the backing field, which bypasses the
            // empty-value guard on LocatorFieldId.
            set => _locatorFieldId = value == null ? Guid.Empty : value.Id;
        }

        /// <summary>
        /// Linked locator
        /// </summary>
        public Guid LocatorId
        {
            // Returns the raw stored id, which stays set even if the locator can no longer be
            // resolved.
            get => _locatorId;
            // An empty Guid is ignored, so assigning Guid.Empty through this property never
            // unlinks a locator. Clear the link through Locator = null instead.
            set
            {
                // only set value if non empty
                if (value.Equals(Guid.Empty) == false)
                    _locatorId = value;
            }
        }

        /// <summary>
        /// Paired locator
        /// </summary>
        public ILocator Locator
        {
            // The locator is resolved again on every access and is not cached. When any GetLocator
            // handler is attached, its result is used even if it is null, and LocatorsCollection
            // is not consulted. Because the event is static, a handler affects every field in the
            // process.
            get
            {
                // something in it?
                if (_locatorId.Equals(Guid.Empty))
                    return null;

                // custom locator resolve available?
                if (GetLocator != null)
                {
                    // use the delegate, let the client resolve the locator
                    return GetLocator(_locatorId);
                }

                // get default
                return LocatorsCollection.GetItem(_locatorId);
            }
            // Unlike the LocatorId setter, assigning null here does clear the link, because it
            // writes the backing field directly.
            set => _locatorId = value == null ? Guid.Empty : value.Id;
        }

        /// <summary>
        /// Indicates if the field is table element
        /// </summary>
        public bool IsTable => MaxAlternatives != 1 && MergeAlternatives == false;

        /// <summary>
        /// Compares this object with another one
        /// </summary>
        /// <param name="fieldToCompare">Field to compare</param>
        /// <returns></returns>
        public bool CompareField(IExtractionField fieldToCompare)
        {
            // base settings
            var ret = fieldToCompare.Name.Equals(Name);
            // Every check is ANDed into the result, so a single mismatch gives false.
            ret &= fieldToCompare.AlternativeIndex == AlternativeIndex;
            ret &= fieldToCompare.DistinctValues == DistinctValues;
            ret &= fieldToCompare.FieldDataType == FieldDataType;
            ret &= fieldToCompare.FieldType == FieldType;
            ret &= fieldToCompare.Id == Id;
            ret &= fieldToCompare.IsRequired == IsRequired;
            // This compares the resolved locator fields, not the stored ids. If neither field's
            // locator resolves, both sides are null and the check passes whatever ids are stored.
            ret &= fieldToCompare.LocatorField?.Id == LocatorField?.Id;
            ret &= fieldToCompare.LocatorId == LocatorId;
            ret &= fieldToCompare.MaxAlternatives == MaxAlternatives;
            ret &= fieldToCompare.MergeAlternatives == MergeAlternatives;
            ret &= fieldToCompare.SearchType == SearchType;
            // This goes through the TargetType getter, so two fields without a table locator
            // compare equal here even if their stored target types differ.
            ret &= fieldToCompare.TargetType == TargetType;
            // Both null counts as equal, but null against an empty string does not. For example,
            // DefaultValue null on one side and "" on the other gives false.
            ret &= (fieldToCompare.DefaultValue != null || DefaultValue != null) ? fieldToCompare.DefaultValue?.Equals(DefaultValue) == true : true;
            ret &= (fieldToCompare.Description != null || Description != null) ? fieldToCompare.Description?.Equals(Description) == true : true;
            ret &= (fieldToCompare.FixedValue != null || FixedValue != null) ? fieldToCompare.FixedValue?.Equals(FixedValue) == true : true;

            // True only if all the settings above match.
            return ret;
        }

        /// <summary>
        /// XmlElement for this Field
        /// </summary>
        /// <param name="xml">Xml document</param>
        /// <returns></returns>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // Each element name here must match the name LoadFromXml reads back.
            XmlElement xeField = xml.CreateElement("Field");

            XmlElement xe = xml.CreateElement("Id");
            xe.InnerText = Id.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("Description");
            xe.InnerText = Description;
            xeField.AppendChild(xe);

            xe = xml.CreateElement("Name");
            xe.InnerText = Name;
            xeField.AppendChild(xe);

            xe = xml.CreateElement("FixedValue");
            xe.InnerText = FixedValue;
            xeField.AppendChild(xe);

            xe = xml.CreateElement("DefaultValue");
            xe.InnerText = DefaultValue;
            xeField.AppendChild(xe);

            xe = xml.CreateElement("MaxAlternatives");
            xe.InnerText = MaxAlternatives.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("AlternativeIndex");
            xe.InnerText = AlternativeIndex.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("DistinctValues");
            xe.InnerText = DistinctValues.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("LocatorId");
            xe.InnerText = LocatorId.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("LocatorFieldId");
            xe.InnerText = LocatorFieldId.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("IsRequired");
            xe.InnerText = IsRequired.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("MergeAlternatives");
            xe.InnerText = MergeAlternatives.ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("TargetType");
            // Enums are written as their integer values, so renumbering an enum member changes the
            // meaning of files that are already saved.
            xe.InnerText = ((int)TargetType).ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("FieldType");
            xe.InnerText = ((int)FieldType).ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("SearchType");
            xe.InnerText = ((int)SearchType).ToString();
            xeField.AppendChild(xe);

            xe = xml.CreateElement("FieldDataType");
            xe.InnerText = ((int)FieldDataType).ToString();
            xeField.AppendChild(xe);

            // The returned element is not attached to the document; the caller must append it.
            return xeField;
        }

        /// <summary>
        /// Loads the ExtractionField from Xml
        /// </summary>
        /// <param name="xnMain">xmlNode for this field</param>
        /// <param name="optional">If true, not all required nodes need to be filled</param>
        public virtual IExtractionField LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Each value is read through SettingsLoader with the same optional flag, which
            // controls whether a missing node is allowed.
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
            IsRequired = SettingsLoader.LoadBoolean(xnMain, "IsRequired", optional);
            MaxAlternatives = SettingsLoader.LoadInteger(xnMain, "MaxAlternatives", optional);
            AlternativeIndex = SettingsLoader.LoadInteger(xnMain, "AlternativeIndex", optional);
            DistinctValues = SettingsLoader.LoadBoolean(xnMain, "DistinctValues", optional);
            MergeAlternatives = SettingsLoader.LoadBoolean(xnMain, "MergeAlternatives", optional);
            // TargetType is assigned before LocatorId is loaded. This is harmless, because the
            // getter re-derives the value from the linked locator on every read.
            TargetType = (TargetTypes)SettingsLoader.LoadInteger(xnMain, "TargetType", optional);
            FieldType = (FieldTypes)SettingsLoader.LoadInteger(xnMain, "FieldType", optional);
            SearchType = (SearchTypes)SettingsLoader.LoadInteger(xnMain, "SearchType", optional);
            FieldDataType = (FieldDataTypes)SettingsLoader.LoadInteger(xnMain, "FieldDataType", optional);
            FixedValue = SettingsLoader.LoadString(xnMain, "FixedValue", optional);
            // Loading an empty Guid leaves the current link in place, because the setter ignores
            // empty values. On a new instance that link is Guid.Empty.
            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            LocatorFieldId = SettingsLoader.LoadGuid(xnMain, "LocatorFieldId", optional);

            // Returns the same instance, so a new field can be created and loaded in one
            // expression.
            return this;
        }

        #region IItemsCopyPaste

        /// <summary>
        /// Store copy of locator in storedlocator
        /// </summary>
        internal BaseLocator StoredLocator { get; set; } = null;

        /// <summary>
        /// Holds a copy of the locator it is linked to and one of its locator fields, fixed value not needed because variables are go global when copy pasted and so are not in line for storage anyway
        /// </summary>
        internal Guid? StoredLocatorFieldId { get; set; } = null;

        /// <summary>
        /// Causes the implementing object to store its original locator ids and resets the ids on the object
        /// </summary>
        public void StoreItems()
        {
            // Locator resolves through GetLocator or LocatorsCollection here, so the instance that
            // gets stored is the live instance from that source.
            if (Locator != null)
            {
                StoredLocator = Locator as BaseLocator;
                StoredLocator.StoreItems();

                // The raw backing field is stored, so the id is kept even when the locator has no
                // field with that id.
                StoredLocatorFieldId = _locatorFieldId;
            }
        }

        /// <summary>
        /// Causes the implementing object to restore previously stored locator ids
        /// </summary>
        public void UnStoreItems()
        {
            // Restores the locator's own ids and drops both stored values. Any later
            // UpdateFromStored call then does nothing until StoreItems runs again.
            if (StoredLocator != null)
            {
                // Unstore the locator first, while the reference is still held.
                StoredLocator.UnStoreItems();
                StoredLocator = null;
                StoredLocatorFieldId = null;
            }
        }

        /// <summary>
        /// Causes the implementing object to update from stored, according to the logic as provided by the pasting framework
        /// </summary>
        /// <param name="logic"></param>
        public void UpdateFromStored(RulePasteLogic logic)
        {
            // StoredLocatorFieldId is always set together with StoredLocator in StoreItems, so
            // reading .Value below relies on that pairing.
            if (StoredLocator != null)
            {
                // what are we going to do with the previous stored locator, do we add it as new or do we replace the one still in locatorscollection
                // some locators store fields, we want to mirror that stored locator changes to this locator field
                switch (logic)
                {
                    // The locator is added to the global collection and then relinked to its
                    // stored id. The locator field id is restored as well, so the field points
                    // into the pasted locator.
                    case RulePasteLogic.Keep:
                        // The two paste modes differ only in the flag passed to AddItemGlobal.
                        LocatorsCollection.AddItemGlobal(StoredLocator, false);
                        LocatorId = StoredLocator.Id;
                        LocatorFieldId = StoredLocatorFieldId.Value; // store fields as well we always want the correct locatorfield on an extractionfield
                        break;
                    case RulePasteLogic.Duplicate:
                        LocatorsCollection.AddItemGlobal(StoredLocator, true);
                        LocatorId = StoredLocator.Id;
                        LocatorFieldId = StoredLocatorFieldId.Value; // store fields as well we always want the correct locatorfield on an extractionfield
                        break;
                    // The id stays the same when a locator is replaced, so only the locator field
                    // id needs restoring.
                    case RulePasteLogic.Overwrite:
                        LocatorsCollection.ReplaceItemGlobal(StoredLocator);
                        LocatorFieldId = StoredLocatorFieldId.Value; // store fields when updating
                        break;
                }

                // restore child store locators
                StoredLocator.UpdateFromStored(logic);
            }
        }

        /// <summary>
        /// Returns available child components
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // return
            if(StoredLocator != null)
                yield return StoredLocator;
        }

        /// <summary>
        /// Expects the string encoded guid of the requested component
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool HasComponentId(Guid id)
        {
            // result
            return LocatorId == id;
        }

        /// <summary>
        /// Expects the string encoded old guid of the old component and the string encoded new guid of the new component
        /// </summary>
        /// <param name="oldId"></param>
        /// <param name="newId"></param>
        /// <returns></returns>
        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // The locator field id is captured first and reapplied after the id change, so the
            // field keeps the same locator field on the new locator. An empty newId leaves
            // LocatorId unchanged, because the setter ignores empty values.
            if (LocatorId == oldId)
            {
                // when the locator changes we lose the field so we have a securitynet here
                Guid locatorFieldId = LocatorFieldId;

                // set new Id
                LocatorId = newId;

                // An empty saved id is ignored by the setter, so the current value stays.
                LocatorFieldId = locatorFieldId;
            }
        }

        #endregion

        #region IValidate

        /// <summary>
        /// Performs a validation
        /// </summary> 
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // results
            var results = new List<ValidateResult>();

            // set search type but no locator
            if ((int)SearchType > -1 && Locator == null)
            {
                // Every non-negative search type needs a resolvable locator. Negative search
                // types, such as the import field type -2, are exempt from this check.
                results.Add(new ValidateResult("Field '" + Name + "' has no valid locator set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // set search type to importfield but no fixed value
            if ((int)SearchType == -2 && string.IsNullOrWhiteSpace(FixedValue))
            {
                // For the import field search type (-2), FixedValue holds the import field name,
                // so blank or whitespace-only text is an error.
                results.Add(new ValidateResult("Field '" + Name + "' has no import field name set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }
            
            // no locator field selected for table locator
            if (SearchType == SearchTypes.SearchTable && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a table locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for zone locator
            if (SearchType == SearchTypes.SearchZone && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a zone locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }
            // valid tab stop values for zone locator
            if (SearchType == SearchTypes.SearchZone && Locator != null)
            {
                // A zone locator yields exactly one item. Only the range 1-1, with no merging and
                // a non-batch field type, passes this check.
                if (MaxAlternatives != 1 || AlternativeIndex != 1 || MergeAlternatives != false || FieldType == FieldTypes.Batch)
                {
                    results.Add(new ValidateResult("Field '" + Name + "' has a zone locator selected and cannot be combined with a FromIndex - ToIndex range other then 1-1, merging or field type batch", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
                }
            }

            // no locator field selected for database locator
            if (SearchType == SearchTypes.SearchDatabase && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a database locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for function file locator
            if (SearchType == SearchTypes.SearchFunctionFile && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a functionfile locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for classification locator
            if (SearchType == SearchTypes.SearchClassifier && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a classification locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for selection list locator
            if (((new SearchTypes[] {SearchTypes.SearchSelectionList, SearchTypes.SearchSelectionListClassification, SearchTypes.SearchOnnxClassifier}).Contains(SearchType)) && Locator != null && LocatorField == null)
            {
                // The selection list, selection list model and ONNX classifier search types share
                // this one message.
                results.Add(new ValidateResult("Field '" + Name + "' has a selection list locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for NLP locator
            if (SearchType == SearchTypes.SearchNlp && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a NLP locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for invoice locator
            if (SearchType == SearchTypes.SearchInvoice && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has an invoice locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for trainable locator
            if (SearchType == SearchTypes.SearchTrainable && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a trainable locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // no locator field selected for mailheader locator
            if (SearchType == SearchTypes.SearchMailHeader && Locator != null && LocatorField == null)
            {
                results.Add(new ValidateResult("Field '" + Name + "' has a mailheader locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // This check uses the same condition as the import field check above.
            if ((int)SearchType == -2 && string.IsNullOrWhiteSpace(FixedValue))
            {
                results.Add(new ValidateResult("Field '" + Name + "' has searchtype ImportField but no importfield specified", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds));
            }

            // returns
            return results;
        }

        #endregion
    }
}
