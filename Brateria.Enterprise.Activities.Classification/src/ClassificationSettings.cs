/*
 * Holds a classification profile's settings: a tree of document types, an ordered list of
 * patterns, and a flag for whether matches accumulate. SaveToXml writes the base profile data,
 * then AllowMultipleMatches, a DocumentTypes container and a Patterns container. LoadFromXml reads
 * the same element names back into cleared lists. Validation and copy-paste storage go to the
 * patterns. Component-id lookups and replacements also cover every document type at any depth,
 * through DocumentTypesAll.
 */
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Classification.Settings
{
    [Serializable]
    public class ClassificationSettings : SettingsProfile
    {
        /// <summary>
        /// Both lists start empty, so a fresh instance can be loaded, validated or enumerated
        /// without a null collection.
        /// </summary>
        public ClassificationSettings() : base()
        {
            DocumentTypes = new List<DocumentType>();
            Patterns = new List<ClassificationPattern>();
        }

        [ConfigurationHelp("Hierarchy of document types that this profile may assign, including their extraction and validation field mappings.")]
        public List<DocumentType> DocumentTypes
        {
            get;
            set;
        }

        /// <summary>
        /// Builds a new list on each read. Each top-level type is added, then GetAllDocumentTypes
        /// receives the same list, so what it appends follows that type. Editing the returned list
        /// does not change DocumentTypes.
        /// </summary>
        public List<DocumentType> DocumentTypesAll
        {
            get
            {
                List<DocumentType> returnList = new List<DocumentType>();
                foreach (var type in DocumentTypes)
                {
                    returnList.Add(type);
                    type.GetAllDocumentTypes(returnList);
                }
                return returnList;
            }
        }

        /// <summary>
        /// Each top-level type gets its bare name and passes "Name &gt; " as the prefix for its
        /// descendants. For example, "Invoice" yields the label "Invoice" and hands "Invoice &gt; "
        /// to AddAllDocTypesHierarchy.
        /// </summary>
        public List<KeyValuePair<Guid, string>> DocumentTypesAllWithHierarchy
        {
            get
            {
                List<KeyValuePair<Guid, string>> returnList = new List<KeyValuePair<Guid, string>>();
                foreach (var type in DocumentTypes)
                {
                    returnList.Add(new KeyValuePair<Guid, string>(type.Id, type.Name));
                    type.AddAllDocTypesHierarchy(returnList, type.Name + " > ");
                }
                return returnList;
            }
        }

        [ConfigurationHelp("Ordered classification patterns evaluated to determine the matching document type or types.")]
        public List<ClassificationPattern> Patterns
        {
            get;
            set;
        }

        [ConfigurationHelp("Keeps document types assigned by earlier classification activities and appends newly matched types. When disabled, classification replaces the existing document types.")]
        public bool AllowMultipleMatches
        {
            get;
            set;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type's full name, and base data is
            // written into it before the three child elements.
            XmlElement retVal = xml.CreateElement(this.GetType().FullName);
            retVal = base.SaveBaseToXml(xml, retVal);

            XmlElement xeTemp = xml.CreateElement("AllowMultipleMatches");
            // bool.ToString writes "True" or "False".
            xeTemp.InnerText = this.AllowMultipleMatches.ToString();
            retVal.AppendChild(xeTemp);

            xeTemp = xml.CreateElement("DocumentTypes");
            foreach (DocumentType docType in this.DocumentTypes)
            {
                xeTemp.AppendChild(docType.SaveToXml(xml));
            }
            retVal.AppendChild(xeTemp);

            xeTemp = xml.CreateElement("Patterns");
            foreach (ClassificationPattern pattern in this.Patterns)
            {
                xeTemp.AppendChild(pattern.SaveToXml(xml));
            }
            retVal.AppendChild(xeTemp);

            return retVal;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);

            AllowMultipleMatches = SettingsLoader.LoadBoolean(xnMain, "AllowMultipleMatches", optional);

            var documents = xnMain.SelectNodes("DocumentTypes/DocumentType");
            // Clearing first means reloading into the same instance replaces the lists instead of
            // appending to them.
            DocumentTypes.Clear();
            foreach (XmlNode xn in documents)
            {
                // Document types are loaded with the extraction and validation field types of the
                // sibling activities.
                DocumentTypes.Add(new DocumentType("").LoadFromXml<Extraction.Settings.ExtractionField, Validation.Settings.ValidationField>(xn, optional));
            }

            var patterns = xnMain.SelectNodes("Patterns/ClassificationPattern");
            Patterns.Clear();
            foreach (XmlNode xn in patterns)
            {
                Patterns.Add(new ClassificationPattern().LoadFromXml(xn, optional) as ClassificationPattern);
            }
            // The receiver itself is returned as the loaded object.
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> returnList = new List<ValidateResult>();
            foreach (var type in DocumentTypes)
            {
                // Top-level types sit directly under the profile, so their parent path, display
                // path and parent id are reset before validating.
                type.ParentPath = "";
                type.ParentPathDisplay = "";
                type.ParentId = Guid.Empty;
                var results = type.Validate();
                foreach (var result in results)
                {
                    // Errors are prefixed with their owner, e.g. "Invoice: ..." for a type or the
                    // pattern's PatternTypeString for a pattern.
                    result.ErrString = type.Name + ": " + result.ErrString;
                    returnList.Add(result);
                }
            }
            // Patterns are checked against the ids of document types at every depth, so a pattern
            // may refer to a nested type.
            var guids = DocumentTypesAll.Select(p => p.Id).ToList();
            foreach (var pattern in Patterns)
            {
                var results = pattern.Validate(guids);
                foreach (var result in results)
                {
                    result.ErrString = pattern.PatternTypeString + ": " + result.ErrString;
                    returnList.Add(result);
                }
            }
            return returnList;
        }

        /// <summary>
        /// Restoring, storing and unstoring touch only the patterns, never the document types.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            foreach (var value in Patterns)
            {
                value.UpdateFromStored(logic);
            }
        }

        public override void StoreItems()
        {
            foreach (var pattern in Patterns)
            {
                pattern.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            foreach (var pattern in Patterns)
            {
                pattern.UnStoreItems();
            }
        }

        /// <summary>
        /// Being an iterator, this runs only when enumerated, yielding base components first, then
        /// each pattern's components in list order.
        /// </summary>
        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var child in base.GetChildComponents())
            {
                yield return child;
            }

            foreach (var pattern in Patterns)
            {
                foreach (var child in pattern.GetChildComponents())
                {
                    yield return child;
                }
            }
        }

        public override bool HasComponentId(Guid id)
        {
            return Patterns.Any(p => p.HasComponentId(id)) || DocumentTypesAll.Any(p => p.HasLocatorId(id) || p.HasFormatterId(id) || p.HasValidationRuleId(id));
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            Patterns.ForEach(p => p.ReplaceComponentId(oldId, newId));
            // The list from DocumentTypesAll is new, but its elements are the tree's own
            // DocumentType objects, so the replacements land in the settings.
            DocumentTypesAll.ForEach(p => { p.ReplaceLocatorId(oldId, newId); p.ReplaceFormatterId(oldId, newId); p.ReplaceValidationRuleId(oldId, newId); });
        }
    }
}
