/*
 * Defines the shared settings and behaviour of an extraction locator: search and exclude patterns,
 * anchors, a region, confidence limits and optional formatter and validation rule references.
 * Subclasses implement Execute to find alternatives and can pass them through FilterAlternatives,
 * which clamps, drops, sorts, formats, validates and caps them. The formatter and validation rule
 * are kept only as ids and are looked up through static events on every read, so a host must
 * subscribe GetValidationRule and GetFieldFormatter before those properties are read with
 * non-empty ids. SaveToXml and LoadFromXml use matching element names. StoreItems, UnStoreItems
 * and the component-id methods support copying and pasting a locator together with its
 * dictionaries, rule and formatter.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>
    /// Base of every locator type; LocatorType tells the concrete kind, and instances are
    /// identified by Id for copy, paste and id remapping.
    /// </summary>
    [Serializable()]
    public abstract class BaseLocator : ILocator, IGuidIdentified, IMigrate, ISettingsObject, IItemsCopyPaste
    {
        /// <summary>
        /// Starts a new locator with a fresh Id, one default pattern and empty anchor and exclude
        /// lists, so Validate passes the enabled-pattern check only if that default pattern is
        /// enabled.
        /// </summary>
        public BaseLocator()
        {
            Id = Guid.NewGuid();
            Patterns = new List<IExtractionPattern> { new Pattern(true) };
            Anchors = new List<LocatorAnchor>();
            ExcludePatterns = new List<IExtractionPattern>();
            Region = new Region();
            IgnoreEmptyAlternatives = true;
            AnchorIgnoreChars = "!/() -.:,;";
            // Alternatives scoring below 10 are removed by FilterAlternatives unless this is
            // lowered.
            MinConfidence = 10;
            StoredAlternatives = new List<IAlternative>();
        }

        public abstract LocatorTypes LocatorType { get; }
        public bool UseFirstAvailableOcrResult { get; set; }
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public virtual string Name { get; set; }
        public string Description { get; set; }
        public List<IExtractionPattern> Patterns { get; set; }
        public List<IExtractionPattern> ExcludePatterns { get; set; }
        public string AnchorIgnoreChars { get; set; }
        public List<LocatorAnchor> Anchors { get; set; }
        public Region Region { get; set; }
        public bool IgnoreEmptyAlternatives { get; set; }
        public List<IAlternative> StoredAlternatives { get; set; }
        /// <summary>
        /// Null unless a subclass overrides it.
        /// </summary>
        public virtual string RecogProfileName { get { return null; } }
        public int MinConfidence { get; set; }
        /// <summary>
        /// When true, FilterAlternatives raises negative confidences to 0 before the MinConfidence
        /// cut.
        /// </summary>
        public bool AllowNegativeConfidence { get; set; }
        /// <summary>
        /// Chooses the ordering FilterAlternatives applies: BestOf sorts by confidence, LastOf
        /// reverses, and any other value keeps the order Execute produced.
        /// </summary>
        public AlternativeSortTypes AlternativeSortType { get; set; }


        private Guid _validationRuleId;
        public Guid ValidationRuleId
        {
            get
            {
                return _validationRuleId;
            }
            set
            {
                // Prevents overwriting a valid guid that was set by a property with an empty guid set by the xml loader.
                if (!value.Equals(Guid.Empty))
                    _validationRuleId = value;
            }
        }
        /// <summary>
        /// The rule object is never stored; each read calls GetValidationRule with the saved id,
        /// and an empty id gives null without raising the event.
        /// </summary>
        public IValidationRule ValidationRule
        {
            get
            {
                if (_validationRuleId.Equals(Guid.Empty)) return null;
                return GetValidationRule(_validationRuleId);
            }
            set
            {
                // Assigning null is the only way to clear the id, because the ValidationRuleId
                // setter ignores Guid.Empty.
                if (value == null)
                {
                    _validationRuleId = Guid.Empty;
                    return;
                }

                // The assigned rule must also implement IGuidIdentified, or this cast throws
                // InvalidCastException.
                _validationRuleId = ((IGuidIdentified)value).Id;
            }
        }

        private Guid _validationRuleFieldId;
        public Guid ValidationRuleFieldId
        {
            get
            {
                return _validationRuleFieldId;
            }
            set
            {
                // Prevents overwriting a valid guid that was set by a property with an empty guid set by the xml loader.
                if (!value.Equals(Guid.Empty))
                    _validationRuleFieldId = value;
            }
        }
        /// <summary>
        /// Returns the field of the current rule whose Id equals the saved field id, or null when
        /// the rule is not an IValidationRuleMulti or no field matches.
        /// </summary>
        public IValidationRuleField ValidationRuleField
        {
            get
            {
                if (ValidationRule is IValidationRuleMulti)
                    return (ValidationRule as IValidationRuleLookup).Fields.FirstOrDefault(p => p.Id == _validationRuleFieldId);
                return null;
            }
            set
            {
                if (value == null)
                {
                    _validationRuleFieldId = Guid.Empty;
                    return;
                }

                _validationRuleFieldId = value.Id;
            }
        }

        private Guid _formatterId;
        public Guid FormatterId
        {
            get
            {
                return _formatterId;
            }
            set
            {
                // Prevents overwriting a valid guid that was set by a property with an empty guid set by the xml loader.
                if (!value.Equals(Guid.Empty))
                    _formatterId = value;
            }
        }
        /// <summary>
        /// Resolved through GetFieldFormatter on each read, so a formatter that was removed from
        /// the host's store yields whatever that handler returns for an unknown id.
        /// </summary>
        public IFieldFormatter Formatter
        {
            get
            {
                if (_formatterId.Equals(Guid.Empty)) return null;
                return GetFieldFormatter(_formatterId);
            }
            set
            {
                if (value == null)
                {
                    _formatterId = Guid.Empty;
                    return;
                }

                // As with ValidationRule, the formatter must implement IGuidIdentified for this
                // cast to succeed.
                _formatterId = ((IGuidIdentified)value).Id;
            }
        }
        #region XML
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type's full name, so each subclass writes its
            // own element name while sharing these children.
            XmlElement component = xml.CreateElement(this.GetType().FullName);
            XmlElement child = xml.CreateElement("Id");
            child.InnerText = Id.ToString();
            component.AppendChild(child);
            child = xml.CreateElement("Name");
            child.InnerText = Name;
            component.AppendChild(child);
            child = xml.CreateElement("Description");
            child.InnerText = Description;
            component.AppendChild(child);
            child = xml.CreateElement("AnchorIgnoreChars");
            child.InnerText = AnchorIgnoreChars;
            component.AppendChild(child);
            child = xml.CreateElement("IgnoreEmptyAlternatives");
            child.InnerText = IgnoreEmptyAlternatives.ToString();
            component.AppendChild(child);
            child = xml.CreateElement("MinConfidence");
            child.InnerText = MinConfidence.ToString();
            component.AppendChild(child);
            child = xml.CreateElement("AllowNegativeConfidence");
            child.InnerText = AllowNegativeConfidence.ToString();
            component.AppendChild(child);
            child = xml.CreateElement("ValidationRuleId");
            child.InnerText = ValidationRuleId.ToString();
            component.AppendChild(child);
            child = xml.CreateElement("ValidationRuleFieldId");
            child.InnerText = ValidationRuleFieldId.ToString();
            component.AppendChild(child);
            child = xml.CreateElement("FormatterId");
            child.InnerText = FormatterId.ToString();
            component.AppendChild(child);
            child = xml.CreateElement("AlternativeSortType");
            // The sort type is written as its integer value, which LoadFromXml casts back to the
            // enum.
            child.InnerText = ((int)AlternativeSortType).ToString();
            component.AppendChild(child);
            // Get xml
            component.AppendChild(Region.SaveToXml(xml));
            // Each collection is wrapped in a container element; LoadFromXml reads
            // Patterns/Pattern, Anchors/Anchor and ExcludePatterns/Pattern, so the items must save
            // themselves under those element names to round-trip.
            XmlNode patterns = xml.CreateElement("Patterns");
            component.AppendChild(patterns);
            foreach (IExtractionPattern pattern in Patterns)
            {
                patterns.AppendChild(pattern.SaveToXml(xml));
            }
            XmlNode anchors = xml.CreateElement("Anchors");
            component.AppendChild(anchors);
            foreach (LocatorAnchor anchor in Anchors)
            {
                anchors.AppendChild(anchor.SaveToXml(xml));
            }
            XmlNode excludepatterns = xml.CreateElement("ExcludePatterns");
            component.AppendChild(excludepatterns);
            foreach (IExtractionPattern pattern in ExcludePatterns)
            {
                excludepatterns.AppendChild(pattern.SaveToXml(xml));
            }
            return component;
        }

        /// <summary>
        /// Locator paths are migrated by LocatorsCollection.MigratePaths, as for patterns; the
        /// base locator holds nothing else the migration rules change.
        /// </summary>
        public virtual void Migrate(ConfigMigration migration)
        {
        }

        /// <summary>
        /// Fills this existing instance and returns it. Because the three id setters ignore
        /// Guid.Empty, an empty or missing id in the XML keeps any id already set on the object.
        /// </summary>
        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Load settings
            this.Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            AnchorIgnoreChars = SettingsLoader.LoadString(xnMain, "AnchorIgnoreChars", optional);
            IgnoreEmptyAlternatives = SettingsLoader.LoadBoolean(xnMain, "IgnoreEmptyAlternatives", optional);
            MinConfidence = SettingsLoader.LoadInteger(xnMain, "MinConfidence", optional);
            AllowNegativeConfidence = SettingsLoader.LoadBoolean(xnMain, "AllowNegativeConfidence", optional);
            ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
            ValidationRuleFieldId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleFieldId", optional);
            FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            AlternativeSortType = (AlternativeSortTypes)SettingsLoader.LoadInteger(xnMain, "AlternativeSortType", optional);
            Region.LoadFromXml(xnMain, optional);
            // Load xml

            Patterns = new List<IExtractionPattern>();
            XmlNodeList patterns = xnMain.SelectNodes("Patterns/Pattern");
            foreach (XmlNode pattern in patterns)
            {
                this.Patterns.Add((new Pattern().LoadFromXml(pattern, optional)));
            }
            Anchors = new List<LocatorAnchor>();
            XmlNodeList anchors = xnMain.SelectNodes("Anchors/Anchor");
            foreach (XmlNode pattern in anchors)
            {
                // The as-cast yields null if the anchor's LoadFromXml returns some other type, and
                // that null is added to Anchors.
                this.Anchors.Add((new LocatorAnchor().LoadFromXml(pattern, optional) as LocatorAnchor));
            }
            ExcludePatterns = new List<IExtractionPattern>();
            XmlNodeList excludepatterns = xnMain.SelectNodes("ExcludePatterns/Pattern");
            foreach (XmlNode pattern in excludepatterns)
            {
                this.ExcludePatterns.Add((new Pattern().LoadFromXml(pattern, optional)));
            }
            return this;
        }
        #endregion
        #region events
        /// <summary>
        /// These events are static, so one subscription serves every locator instance; if several
        /// handlers are attached, the lookup result comes from the last one invoked.
        /// </summary>
        public static event Func<Guid, IValidationRule> GetValidationRule;
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;

        public static event Action<IValidationRule, bool> ValidationRuleAddItemGlobal;
        public static event Action<IValidationRule> ValidationRuleReplaceItemGlobal;
        public static event Action<IFieldFormatter, bool> FormatterAddItemGlobal;
        public static event Action<IFieldFormatter> FormatterReplaceItemGlobal;
        #endregion
        /// <summary>
        /// Collects child results in order (region, patterns, anchors, exclude patterns), then adds
        /// the locator-level checks.
        /// </summary>
        public virtual List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();
            results.AddRange(Region.Validate());
            foreach (IExtractionPattern pattern in Patterns)
            {
                results.AddRange(pattern.Validate(null));
            }
            foreach (LocatorAnchor anchor in Anchors)
            {
                results.AddRange(anchor.Validate(null));
                // Anchor is very hard to check for bad anchors.
                // So i only want to report ignored chars if it does not contain regex chars
                if (!string.IsNullOrEmpty(AnchorIgnoreChars) && !anchor.SearchPattern.Contains('[') && !anchor.SearchPattern.Contains('{') && !anchor.SearchPattern.Contains('+') && !anchor.SearchPattern.Contains('*'))
                {
                    // Example: with the default ignore set, an anchor of "Invoice No:" produces
                    // two warnings, one for the space and one for ':'. Anchors containing '[',
                    // '{', '+' or '*' are skipped, since they are treated as regular expressions.
                    foreach (var ignoreChar in AnchorIgnoreChars)
                    {
                        if (anchor.SearchPattern.Contains(ignoreChar))
                            results.Add(new ValidateResult(string.Concat("Locator anchor '", anchor.SearchPattern, "' contains ignored character: ", ignoreChar), ValidateResult.Weights.Warning));
                    }
                }
            }
            foreach (IExtractionPattern pattern in ExcludePatterns)
            {
                results.AddRange(pattern.Validate(null));
            }
            // Disabled patterns do not count, so a locator whose only patterns are disabled is
            // reported here.
            if (this.Patterns.Count(p => p.Enabled) == 0)
            {
                results.Add(new ValidateResult("Locator has no enabled search formats"));
            }
            // A non-empty id whose lookup returns null means the referenced formatter can no
            // longer be found.
            if (!FormatterId.Equals(Guid.Empty) && Formatter == null)
            {
                results.Add(new ValidateResult("Extractionfield formatter was set but does not exist"));
            }
            if (!ValidationRuleId.Equals(Guid.Empty) && ValidationRule == null)
            {
                results.Add(new ValidateResult("Filtering validation rule was set but does not exist"));
            }
            // A multi-field rule needs a chosen field; a missing or unmatched
            // ValidationRuleFieldId makes ValidationRuleField null.
            if (ValidationRule != null && ValidationRule is IValidationRuleMulti && ValidationRuleField == null)
            {
                results.Add(new ValidateResult("Filtering validation rule subfield not set"));
            }
            return results;
        }

        /// <summary>
        /// Implemented by each locator type to produce candidate alternatives from the given text
        /// and documents; results can be passed through FilterAlternatives.
        /// </summary>
        public abstract List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress
            , System.Threading.CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*"
            , IDocumentProcess docProcess = null, bool stopOnFirst = false);

        /// <summary>
        /// Post-processes Execute results. Example with MinConfidence 10: confidences -5, 8, 40 and
        /// 120 with AllowNegativeConfidence set become 0, 8, 40 and 120; 0 and 8 are removed,
        /// BestOf orders them 120 then 40, and 120 is later capped to 100.
        /// </summary>
        protected List<IAlternative> FilterAlternatives(List<IAlternative> alternatives, IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct, IDocumentProcess docProcess)
        {
            if (AllowNegativeConfidence)
            {
                foreach (IAlternative al in alternatives)
                {
                    if (al.Confidence < 0)
                        al.Confidence = 0;
                }
            }
            // This cut runs before formatting and validation, so only alternatives that pass it
            // reach the formatter and rule; alternatives are removed from the caller's list in
            // place.
            alternatives.RemoveAll(p => p.Confidence < MinConfidence);
            if (AlternativeSortType == AlternativeSortTypes.BestOf)
            {
                // OrderByDescending creates a new list, so from here on the caller's list and the
                // returned list differ; the sort is stable for equal confidences.
                alternatives = alternatives.OrderByDescending(p => p.Confidence).ToList();
            }
            if (AlternativeSortType == AlternativeSortTypes.LastOf)
            {
                alternatives.Reverse();
            }
            ExtractionResult result = new ExtractionResult() { Alternatives = alternatives };
            // The formatter and rule run only when at least one alternative remains, and they work
            // on this result object, whose Alternatives is the same list that is filtered below.
            if (result.Alternatives != null && result.Alternatives.Any())
            {
                if (Formatter != null)
                {
                    try
                    {
                        // Any exception from the formatter is caught and discarded, so filtering
                        // goes on with the alternatives as they are.
                        Formatter.Execute(null, result, processId, progress, ct, SrcApplications.Other);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (ValidationRule != null)
                    ValidationRule.Execute(null, result, processId, progress, ct, SrcApplications.Other, docProcess, ValidationRuleField);
            }
            // The cap to 100 comes after the formatter and rule run, so the values they see may
            // still be above 100.
            foreach (IAlternative alternative in alternatives)
            {
                if (alternative.Confidence > 100)
                    alternative.Confidence = 100;
            }

            // Alternatives whose IsValidationRuleValid is false are dropped; the rest are returned
            // in a new list.
            return alternatives.Where(p => p.IsValidationRuleValid != false).ToList();
        }

        #region RulePasteLogic
        /// <summary>
        /// Filled by StoreItems and cleared by UnStoreItems; GetChildComponents reads it.
        /// </summary>
        protected List<IItemsCopyPaste> StoredComponents { get; set; }

        public virtual bool IsRecognitionAbbyy
        {
            get { return false; }
        }

        /// <summary>
        /// Gathers every distinct dictionary from patterns, anchors and exclude patterns, plus the
        /// resolved rule and formatter, and then has each of them store its own items. A previous
        /// StoredComponents list is replaced without UnStoreItems being called on it.
        /// </summary>
        public virtual void StoreItems()
        {
            StoredComponents = new List<IItemsCopyPaste>();
            // The loop variable is Pattern, so every item in Patterns and ExcludePatterns must be
            // a Pattern or the cast throws InvalidCastException.
            foreach (Pattern pattern in Patterns)
            {
                if (pattern.Dictionary != null && !StoredComponents.Contains(pattern.Dictionary))
                {
                    StoredComponents.Add(pattern.Dictionary);
                }
            }
            foreach (LocatorAnchor anchor in Anchors)
            {
                if (anchor.Dictionary != null && !StoredComponents.Contains(anchor.Dictionary))
                {
                    StoredComponents.Add(anchor.Dictionary);
                }
            }
            foreach (Pattern pattern in ExcludePatterns)
            {
                if (pattern.Dictionary != null && !StoredComponents.Contains(pattern.Dictionary))
                {
                    StoredComponents.Add(pattern.Dictionary);
                }
            }
            // The rule and formatter are added without the Contains check that the dictionaries
            // get.
            if (ValidationRule != null)
            {
                StoredComponents.Add(ValidationRule);
            }
            if (Formatter != null)
            {
                StoredComponents.Add(Formatter);
            }
            foreach (IItemsCopyPaste component in StoredComponents)
            {
                component.StoreItems();
            }
        }
        /// <summary>
        /// Releases in the same order they were stored and then drops the list; calling it again
        /// before StoreItems does nothing.
        /// </summary>
        public virtual void UnStoreItems()
        {
            if (StoredComponents != null)
            {
                foreach (IItemsCopyPaste plugin in StoredComponents)
                {
                    plugin.UnStoreItems();
                }
            }
            StoredComponents = null;
        }

        /// <summary>
        /// Yields nothing before StoreItems or after UnStoreItems; being an iterator, it reads
        /// StoredComponents when enumeration starts, not when the method is called.
        /// </summary>
        public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (StoredComponents != null)
            {
                foreach (IItemsCopyPaste component in StoredComponents)
                {
                    yield return component;
                }
            }
        }

        /// <summary>
        /// Reports whether this locator refers to the given id as its formatter, its rule, a
        /// component inside a pattern or exclude pattern, or an anchor dictionary;
        /// ValidationRuleFieldId is not checked.
        /// </summary>
        public virtual bool HasComponentId(Guid id)
        {
            if (FormatterId.Equals(id)) return true;
            if (ValidationRuleId.Equals(id)) return true;
            if (Patterns.Any(p => p.HasComponentId(id))) return true;
            if (Anchors.Any(p => p.DictionaryId.Equals(id))) return true;
            if (ExcludePatterns.Any(p => p.HasComponentId(id))) return true;
            return false;
        }

        /// <summary>
        /// Remaps every reference that HasComponentId checks from oldId to newId, so pasted copies
        /// can point at newly created components.
        /// </summary>
        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (FormatterId.Equals(oldId)) FormatterId = newId;
            if (ValidationRuleId.Equals(oldId)) ValidationRuleId = newId;
            Patterns.ForEach(p => p.ReplaceComponentId(oldId, newId));
            foreach (LocatorAnchor anchor in Anchors)
            {
                if (anchor.DictionaryId.Equals(oldId)) anchor.DictionaryId = newId;
            }
            ExcludePatterns.ForEach(p => p.ReplaceComponentId(oldId, newId));
        }

        /// <summary>
        /// Does nothing in the base class; subclasses may override it.
        /// </summary>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {

        }
        #endregion

    }
}
