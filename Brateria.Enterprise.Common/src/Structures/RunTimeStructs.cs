/*
 * Holds a tree of document types, each owning fields that pair an extraction definition with a
 * validation definition, and round-trips that tree to XML. A DocumentType keeps its children in
 * DocumentTypes. Validate pushes ParentId, ParentPath and ParentPathDisplay down the tree so that
 * FullDescription and FullDescriptionDisplay read correctly. HasDocumentType walks back up through
 * ParentId using a flat list such as the one GetAllDocumentTypes fills. SaveToXml and LoadFromXml
 * use the same nested element names, DocumentTypes/DocumentType and Fields/DocumentTypeField, so
 * one reads what the other writes, and DocumentTypeField keeps the Name and Id of its two halves
 * equal by writing through to both.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class DocumentType
    {
        /// <summary>
        /// The constructor checks a name against this exact, case-sensitive value and gives such a
        /// type the fixed UnclassifiedId, so every unclassified type shares one Id instead of
        /// getting a fresh random one.
        /// </summary>
        public const string UnclassifiedName = "Unclassified";
        public const string UnclassifiedId = "11111111-1111-1111-1111-111111111111";
        #region Members 

        #endregion

        #region Constructor 
        /// <summary>
        /// A null name is stored as empty. Only a name equal to UnclassifiedName gets the fixed Id.
        /// Any other name, including the empty one LoadFromXml passes, gets a new random Guid on
        /// each call, which LoadFromXml later overwrites with the stored Id. All three lists start
        /// empty, so callers can add to them without null checks.
        /// </summary>
        public DocumentType(string name)
        {
            Name = name ?? string.Empty;
            if (Name.Equals(UnclassifiedName))
            {
                Id = new Guid(UnclassifiedId);
            }
            else
            {
                Id = Guid.NewGuid(); 
            }
            this.AssignedFields = new List<IExtractionField>();
            this.DocumentTypes = new List<DocumentType>();
            this.DocumentTypeFields = new List<DocumentTypeField>();
        }
        #endregion

        #region Properties 
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Internal name of the document type. Use a stable unique name because rules and field mappings can refer to it.")]
        public string Name { get; set; }
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Internal hierarchy path of the parent document type. It is synchronized automatically from the parent hierarchy.")]
        public string ParentPath { get; set; }
        /// <summary>
        /// Full internal path: ParentPath "Invoice &gt; Inbound" with Name "Credit" gives "Invoice
        /// &gt; Inbound &gt; Credit", and a blank ParentPath returns Name alone. ParentPath is only
        /// current after the parent's Validate has run.
        /// </summary>
        public string FullDescription
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ParentPath))
                    return Name;
                else
                    return ParentPath + " > " + Name;
            }
        }
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Display-name hierarchy path of the parent document type. It is synchronized automatically from the parent hierarchy.")]
        public string ParentPathDisplay { get; set; }
        /// <summary>
        /// Same as FullDescription but built from display names, so any level falls back to Name
        /// where its DisplayName is blank.
        /// </summary>
        public string FullDescriptionDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ParentPathDisplay))
                    return DisplayName;
                else
                    return ParentPathDisplay + " > " + DisplayName;
            }
        }
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Identifier of the parent document type. It is maintained automatically from the document-type hierarchy.")]
        public Guid ParentId { get; set; }
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Child document types nested below this document type.")]
        public List<DocumentType> DocumentTypes { get; set; }

        private string _displayName = null;
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("User-facing name of the document type. When empty, Name is shown.")]
        public string DisplayName
        {
            // Returns Name whenever the stored display name is null, empty or whitespace, so an
            // unset display name follows later changes to Name.
            get
            {
                if (string.IsNullOrWhiteSpace(_displayName))
                    return this.Name;
                else
                    return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }
        [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Stable unique identifier of the document type.")]
        public Guid Id { get; set; }

        public List<IExtractionField> AssignedFields { get; set; }

        public List<DocumentTypeField> DocumentTypeFields { get; set; }
        #endregion

        #region Public Methods 
        /// <summary>
        /// Appends every descendant to types, but not this type itself, in depth-first pre-order:
        /// each child comes right before its own descendants. The resulting flat list is what
        /// HasDocumentType needs to resolve ParentId.
        /// </summary>
        public void GetAllDocumentTypes(List<DocumentType> types)
        {
            foreach (var c in this.DocumentTypes)
            {
                types.Add(c);
                c.GetAllDocumentTypes(types);
            }
        }

        /// <summary>
        /// Adds an (Id, path) pair for every descendant, excluding this type. Each level extends
        /// the prefix with the child's Name and " &gt; ". Called with prefix "" on a root whose
        /// child A has a child B, it adds "A" and then "A &gt; B". Paths use Name, not DisplayName.
        /// </summary>
        public void AddAllDocTypesHierarchy(List<KeyValuePair<Guid, string>> list, string prefix)
        {
            foreach (var c in this.DocumentTypes)
            {
                list.Add(new KeyValuePair<Guid, string>(c.Id, prefix + c.Name));
                c.AddAllDocTypesHierarchy(list, prefix + c.Name + " > ");
            }
        }

        /// <summary>
        /// Returns true when id is this type's Id or the Id of any ancestor, found by following
        /// ParentId through types. An empty ParentId ends the walk at a root. types must contain
        /// every ancestor, because First throws InvalidOperationException when no entry matches a
        /// ParentId. Example: for C under B under A, passing A.Id checks C, then B, then A, and
        /// returns true.
        /// </summary>
        public bool HasDocumentType(Guid id, List<DocumentType> types)
        {
            if (this.Id == id)
                return true;

            if (this.ParentId != Guid.Empty)
            {
                DocumentType parent = types.First(p => p.Id == this.ParentId);
                if (parent.HasDocumentType(id, types))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Creates an XmlNode of this DT
        /// </summary>
        /// <returns></returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            // Writes the elements under the same names LoadFromXml reads back, with children and
            // fields nested in wrapper elements.
            XmlElement xeMain = xml.CreateElement("DocumentType");

            //Name
            XmlElement xeNode = xml.CreateElement("Name");
            xeNode.InnerText = this.Name;
            xeMain.AppendChild(xeNode);

            xeNode = xml.CreateElement("Id");
            xeNode.InnerText = this.Id.ToString();
            xeMain.AppendChild(xeNode);

            //Add DisplayName
            xeNode = xml.CreateElement("DisplayName");
            // Saved through the getter, so a type with no display name is written with its Name.
            // Reloading then stores that value as an explicit display name.
            xeNode.InnerText = this.DisplayName;
            xeMain.AppendChild(xeNode);

            //Add ParentId
            xeNode = xml.CreateElement("ParentId");
            xeNode.InnerText = this.ParentId.ToString();
            xeMain.AppendChild(xeNode);

            //Add ParentPath
            xeNode = xml.CreateElement("ParentPath");
            xeNode.InnerText = this.ParentPath;
            xeMain.AppendChild(xeNode);

            //Add ParentPathDisplay
            xeNode = xml.CreateElement("ParentPathDisplay");
            xeNode.InnerText = this.ParentPathDisplay;
            xeMain.AppendChild(xeNode);

            //Save SubDocumentTypes
            XmlNode docNode = xml.CreateElement("DocumentTypes");
            xeMain.AppendChild(docNode);

            // Each child serializes itself recursively into the DocumentTypes wrapper, so the
            // whole subtree ends up inside this element.
            foreach (DocumentType dt in this.DocumentTypes)
            {
                docNode.AppendChild(dt.SaveToXml(xml));
            }

            //Save fields
            //Add fields
            XmlNode elNode = xml.CreateElement("Fields");
            xeMain.AppendChild(elNode);

            foreach (DocumentTypeField s in this.DocumentTypeFields)
            {
                elNode.AppendChild(s.SaveToXml(xml));
            }

            return xeMain;
        }

        /// <summary>
        /// Fills this instance from xnMain and returns it, so it can be chained after a
        /// constructor. The two type parameters pick the concrete classes created for each field.
        /// They are passed down to every child, so the whole tree uses the same pair.
        /// </summary>
        public DocumentType LoadFromXml<TExtractionField, TValidationField>(XmlNode xnMain, bool optional)
            where TExtractionField : IExtractionField, new()
            where TValidationField : IValidationField, new()
        {
            this.Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            this.Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            this.DisplayName = SettingsLoader.LoadString(xnMain, "DisplayName", optional);
            this.ParentId = SettingsLoader.LoadGuid(xnMain, "ParentId", optional);
            this.ParentPath = SettingsLoader.LoadString(xnMain, "ParentPath", optional);
            this.ParentPathDisplay = SettingsLoader.LoadString(xnMain, "ParentPathDisplay", optional);

            var dtnodes = xnMain.SelectNodes("DocumentTypes/DocumentType");
            foreach (System.Xml.XmlNode xeNode in dtnodes)
            {
                // Each child starts as a fresh DocumentType whose random Id is replaced by the
                // stored one. Children are appended to the current list, which is empty on a newly
                // constructed instance.
                this.DocumentTypes.Add(new DocumentType("").LoadFromXml<TExtractionField, TValidationField>(xeNode, optional));
            }

            var elNodes = xnMain.SelectNodes("Fields/DocumentTypeField");
            // Existing fields are cleared first, so the loaded fields replace them instead of
            // merging with them.
            this.DocumentTypeFields.Clear();
            foreach (System.Xml.XmlNode xeNode in elNodes)
            {
                // These placeholder instances only satisfy the constructor; the field's
                // LoadFromXml replaces both halves with newly loaded ones.
                var dtField = new DocumentTypeField(new TExtractionField(), new TValidationField());
                this.DocumentTypeFields.Add(dtField.LoadFromXml<TExtractionField, TValidationField>(xeNode, optional));
            }

            return this;
        }

        /// <summary>
        /// Must be called on the root before any paths are read. The first loop sets each child's
        /// ParentPath, ParentPathDisplay and ParentId from this type, and only then does the second
        /// loop recurse, so each child already has its own path when it builds its children's.
        /// Example: a root Invoice with a blank ParentPath gives its child Inbound ParentPath
        /// "Invoice", and Inbound's child gets "Invoice &gt; Inbound".
        /// </summary>
        public List<ValidateResult> Validate()
        {
            var result = new List<ValidateResult>();

            foreach (var child in this.DocumentTypes)
            {
                child.ParentPath = (string.IsNullOrWhiteSpace(ParentPath) ? Name : ParentPath + " > " + Name);
                child.ParentPathDisplay = (string.IsNullOrWhiteSpace(ParentPathDisplay) ? DisplayName : ParentPathDisplay + " > " + DisplayName);
                child.ParentId = Id;
            }

            foreach (var child in this.DocumentTypes)
            {
                result.AddRange(child.Validate());
            }

            return result;
        }

        /// <summary>
        /// Checks only this type's own fields, not those of child document types. To search the
        /// whole tree, call it on each entry from GetAllDocumentTypes.
        /// </summary>
        public bool HasLocatorId(Guid id)
        {
            return this.DocumentTypeFields.Any(p => p.ExtractionField.LocatorId == id);
        }

        /// <summary>
        /// As with HasLocatorId, only this type's own fields are checked.
        /// </summary>
        public bool HasFormatterId(Guid id)
        {
            return this.DocumentTypeFields.Any(p => p.ValidationField.FormatterId == id);
        }

        public bool HasValidationRuleId(Guid id)
        {
            return this.DocumentTypeFields.Any(p => p.ValidationField.ValidationRuleId == id);
        }

        #endregion

        #region Non public methods 
        /// <summary>
        /// Rewrites every matching locator reference among this type's own fields and leaves
        /// children untouched. An oldId with no matches changes nothing.
        /// </summary>
        public void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            foreach (var dtField in this.DocumentTypeFields)
            {
                if (dtField.ExtractionField.LocatorId == oldId)
                    dtField.ExtractionField.LocatorId = newId;
            }
        }

        /// <summary>
        /// Works like ReplaceLocatorId, applied to the validation half's formatter reference.
        /// </summary>
        public void ReplaceFormatterId(Guid oldId, Guid newId)
        {
            foreach (var dtField in this.DocumentTypeFields)
            {
                if (dtField.ValidationField.FormatterId == oldId)
                    dtField.ValidationField.FormatterId = newId;
            }
        }

        /// <summary>
        /// Works like ReplaceLocatorId, applied to the validation half's rule reference.
        /// </summary>
        public void ReplaceValidationRuleId(Guid oldId, Guid newId)
        {
            foreach (var dtField in this.DocumentTypeFields)
            {
                if (dtField.ValidationField.ValidationRuleId == oldId)
                    dtField.ValidationField.ValidationRuleId = newId;
            }
        }
        #endregion
    }

    [Serializable]
    public class DocumentTypeField
    {
        #region Constructor 
        /// <summary>
        /// Pairs one extraction field and one validation field that describe the same logical
        /// field.
        /// </summary>
        public DocumentTypeField(IExtractionField eField, IValidationField iField)
        {
            this.ExtractionField = eField;
            this.ValidationField = iField;
        }
        #endregion

        #region Properties 
        /// <summary>
        /// Name is read from the extraction half and written to both halves, so the two stay equal.
        /// The setter does nothing when the value is null or there is no extraction half.
        /// </summary>
        public string Name
        {
            get
            {
                return this.ExtractionField?.Name;
            }
            set
            {
                if (value != null && this.ExtractionField != null)
                {
                    this.ExtractionField.Name = value;
                    this.ValidationField.Name = value;
                }
            }
        }
        /// <summary>
        /// The getter reports the extraction half's Id, or Guid.Empty when there is none. The
        /// setter writes the value to each half that is present.
        /// </summary>
        public Guid Id
        {
            get
            {
                return this.ExtractionField?.Id ?? Guid.Empty;
            }
            set
            {
                if (this.ExtractionField != null)
                    this.ExtractionField.Id = value;
                if (this.ValidationField != null)
                    this.ValidationField.Id = value;
            }
        }
        public IExtractionField ExtractionField { get; set; }
        public IValidationField ValidationField { get; set; }
        #endregion

        #region Public methods 
        /// <summary>
        /// Wraps each half's own XML in an ExtractionField or ValidationField element; LoadFromXml
        /// reads back the same wrappers.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = xml.CreateElement("DocumentTypeField");

            //Add IExtractionField
            XmlNode elNode = xml.CreateElement("ExtractionField");
            elNode.AppendChild(this.ExtractionField.SaveToXml(xml));
            xeMain.AppendChild(elNode);

            //Add iField
            elNode = xml.CreateElement("ValidationField");
            elNode.AppendChild(this.ValidationField.SaveToXml(xml));
            xeMain.AppendChild(elNode);

            return xeMain;
        }

        public DocumentTypeField LoadFromXml<TExtractionField, TValidationField>(XmlNode xnMain, bool optional)
            where TExtractionField : IExtractionField, new()
            where TValidationField : IValidationField, new()
        {
            // Looks for a child element named Field inside each wrapper, so each half's own
            // SaveToXml output must use that element name. The newly loaded instances replace
            // whatever halves the constructor was given.
            this.ExtractionField = new TExtractionField().LoadFromXml(xnMain.SelectSingleNode("ExtractionField/Field"), optional);
            this.ValidationField = new TValidationField().LoadFromXml(xnMain.SelectSingleNode("ValidationField/Field"), optional);

            return this;
        }
        #endregion
    }
}
