/*
 * Holds the settings of a metadata-cleaning activity: a per-field cleaning rule, feature switches,
 * timeout and parallelism limits, and references to two regex dictionaries and a report database.
 * The references are kept only as Guid ids, and the matching object properties look the ids up in
 * DatabasesCollection on every read, so an item that cannot be found, or has another type, reads
 * as null. SaveToXml and LoadFromXml write and read every setting as one child element per
 * property, found by element name rather than by position. Validate, StoreItems, HasComponentId
 * and ReplaceComponentId let the settings framework check the profile, collect the components it
 * references and point it at other component ids.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;

namespace Brateria.Enterprise.Activities.MetadataCleaning.Settings {
	/// <summary>
	/// State is held in auto-properties plus three private Guid fields; the object-typed reference
	/// properties cache nothing and always go back through those ids.
	/// </summary>
	[Serializable]
	public class MetadataCleaningSettings : SettingsProfile {
		public static event System.Func<Guid, IDatabase> GetDatabase {
			add {
			}
			remove {
			}
		}
		/// <summary>
		/// All properties start at their type defaults: enums and ints at 0, bools false, ids
		/// Guid.Empty. A fresh instance therefore fails Validate on Timeout until a positive value
		/// is set.
		/// </summary>
		public MetadataCleaningSettings() : base() {}

		/// <summary>
		/// Saved as its integer value and cast back on load.
		/// </summary>
		[ConfigurationHelp("Controls whether all supported metadata is cleaned or only the individually configured metadata fields.")]
		public MetadataCleaningTypes MetadataCleaningType {
			get;
			set;
		}

		/// <summary>
		/// This class does not check this value; 0 or a negative number is stored and saved as
		/// given.
		/// </summary>
		[ConfigurationHelp("Maximum number of documents that this activity may process in parallel. Use a value appropriate for the available CPU and memory.")]
		public int MaxDegreeOfParallelism {
			get;
			set;
		}

		[ConfigurationHelp("Exports a report of the metadata-cleaning result to the selected relational database.")]
		public bool IsExportToDatabase {
			get;
			set;
		}

		/// <summary>
		/// Validate rejects any value of 0 or less, including the default of 0.
		/// </summary>
		[ConfigurationHelp("Maximum processing time per document, in seconds. Validation requires a value greater than zero.", Example="300")]
		public int Timeout {
			get;
			set;
		}

		/// <summary>
		/// Each CleaningConditions property is saved as its integer value under an element named
		/// after the property.
		/// </summary>
		[ConfigurationHelp("Cleaning rule for the document author metadata field.")]
		public CleaningConditions IsCleanAuthor {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document creator metadata field.")]
		public CleaningConditions IsCleanCreator {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document title metadata field.")]
		public CleaningConditions IsCleanTitle {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document description metadata field.")]
		public CleaningConditions IsCleanDescription {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document subject metadata field.")]
		public CleaningConditions IsCleanSubject {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for custom document properties.")]
		public CleaningConditions IsCleanCustomProperties {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document keywords metadata field.")]
		public CleaningConditions IsCleanKeywords {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document comments metadata field.")]
		public CleaningConditions IsCleanComments {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document company metadata field.")]
		public CleaningConditions IsCleanCompany {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document manager metadata field.")]
		public CleaningConditions IsCleanManager {
			get;
			set;
		}

		[ConfigurationHelp("Cleaning rule for the document category metadata field.")]
		public CleaningConditions IsCleanCategory {
			get;
			set;
		}

		[ConfigurationHelp("Removes EXIF metadata from image files.")]
		public bool IsCleanExifOnImages {
			get;
			set;
		}

		[ConfigurationHelp("Removes files embedded in the document.")]
		public bool IsRemoveEmbeddedFiles {
			get;
			set;
		}

		[ConfigurationHelp("Removes document annotations.")]
		public bool IsRemoveAnnotations {
			get;
			set;
		}

		[ConfigurationHelp("Disables hyperlinks in the cleaned document.")]
		public bool IsDisableHyperlinks {
			get;
			set;
		}

		[ConfigurationHelp("Always replaces the document-title metadata with the active UserFileName.")]
		public bool IsOverrideDocumentTitle {
			get;
			set;
		}

		[ConfigurationHelp("Optimizes document resources while cleaning metadata.")]
		public bool IsOptimizeResources {
			get;
			set;
		}

		/// <summary>
		/// Written as the element's inner text and read back with SettingsLoader.LoadString.
		/// </summary>
		[ConfigurationHelp("Optional alternative value written to the document producer metadata field.")]
		public string ProducerAlt {
			get;
			set;
		}

		/// <summary>
		/// The only stored form of the removal reference; RemovalDictionary reads and writes
		/// through it.
		/// </summary>
		private Guid _removalDictionaryId = Guid.Empty;
		[ConfigurationHelp("Identifier of the regex dictionary whose matching metadata values are removed.")]
		public Guid RemovalDictionaryId {
			get {
				return _removalDictionaryId;
			}
			set {
				// Guid.Empty is ignored, so assigning it keeps the previous id. Clearing the
				// reference takes RemovalDictionary = null, which writes the field directly.
				if (!value.Equals(Guid.Empty)) {
					_removalDictionaryId = value;
				}
			}
		}

		[ConfigurationHelp("Resolved removal dictionary. Set RemovalDictionaryId when editing through the CLI.")]
		public Dictionary RemovalDictionary {
			get {
				if (_removalDictionaryId.Equals(Guid.Empty)) {
					return null;
				}
				// The as cast yields null when the id resolves to an item that is not a
				// Dictionary, the same result as an unset id.
				return DatabasesCollection.GetItem(_removalDictionaryId) as Dictionary;
			}
			set {
				if (value == null) {
					_removalDictionaryId = Guid.Empty;
					return;
				}
				// Only the Id is kept; a later read fetches the item from DatabasesCollection
				// again and does not return this instance.
				_removalDictionaryId = value.Id;
			}
		}

		private Guid _exclusionsDictionaryId = Guid.Empty;
		[ConfigurationHelp("Identifier of the regex dictionary whose matching metadata values are explicitly preserved. Exclusions override the removal dictionary.")]
		public Guid ExclusionsDictionaryId {
			get {
				return _exclusionsDictionaryId;
			}
			set {
				// Same rule as RemovalDictionaryId: an empty id is ignored, and only
				// ExclusionsDictionary = null clears it.
				if (!value.Equals(Guid.Empty)) {
					_exclusionsDictionaryId = value;
				}
			}
		}

		[ConfigurationHelp("Resolved exclusions dictionary. Set ExclusionsDictionaryId when editing through the CLI.")]
		public Dictionary ExclusionsDictionary {
			get {
				if (_exclusionsDictionaryId.Equals(Guid.Empty)) {
					return null;
				}
				// Null both when unset and when the id points to something that is not a
				// Dictionary.
				return DatabasesCollection.GetItem(_exclusionsDictionaryId) as Dictionary;
			}
			set {
				if (value == null) {
					_exclusionsDictionaryId = Guid.Empty;
					return;
				}
				_exclusionsDictionaryId = value.Id;
			}
		}

		private Guid _databaseId = Guid.Empty;
		[ConfigurationHelp("Identifier of the relational database used for the cleaning report. Required when IsExportToDatabase is enabled.")]
		public Guid DatabaseId {
			get {
				return _databaseId;
			}
			set {
				// Assigning Guid.Empty leaves the current database id in place; Database = null is
				// the way to clear it.
				if (value != Guid.Empty) {
					_databaseId = value;
				}
			}
		}

		[ConfigurationHelp("Resolved relational database. Set DatabaseId when editing through the CLI.")]
		public RelationalDatabase Database {
			get {
				if (_databaseId == Guid.Empty) {
					return null;
				}
				// A non-relational item stored under this id reads as null, and Validate then
				// reports the export database as not set.
				return DatabasesCollection.GetItem(_databaseId) as RelationalDatabase;
			}
			set {
				if (value == null) {
					_databaseId = Guid.Empty;
					return;
				}
				_databaseId = value.Id;
			}
		}

		public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml) {
			// The root element takes the runtime type's full name, so a derived type writes its
			// own name here.
			System.Xml.XmlElement xnMain = xml.CreateElement(this.GetType().FullName);
			// Base profile fields are written into the root before this class adds its own child
			// elements.
			xnMain = base.SaveBaseToXml(xml, xnMain);

			System.Xml.XmlElement xnNew = xml.CreateElement("MetadataCleaningType");
			// Enums go out as integers, which LoadFromXml casts straight back to the enum type.
			xnNew.InnerText = ((int)MetadataCleaningType).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("MaxDegreeOfParallelism");
			xnNew.InnerText = MaxDegreeOfParallelism.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("Timeout");
			xnNew.InnerText = Timeout.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanTitle");
			xnNew.InnerText = ((int)IsCleanTitle).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanDescription");
			xnNew.InnerText = ((int)IsCleanDescription).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanCustomProperties");
			xnNew.InnerText = ((int)IsCleanCustomProperties).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanAuthor");
			xnNew.InnerText = ((int)IsCleanAuthor).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanCreator");
			xnNew.InnerText = ((int)IsCleanCreator).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanSubject");
			xnNew.InnerText = ((int)IsCleanSubject).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanKeywords");
			xnNew.InnerText = ((int)IsCleanKeywords).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanCompany");
			xnNew.InnerText = ((int)IsCleanCompany).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanComments");
			xnNew.InnerText = ((int)IsCleanComments).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanManager");
			xnNew.InnerText = ((int)IsCleanManager).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanCategory");
			xnNew.InnerText = ((int)IsCleanCategory).ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsCleanExifOnImages");
			// bool.ToString writes "True" or "False".
			xnNew.InnerText = IsCleanExifOnImages.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsRemoveEmbeddedFiles");
			xnNew.InnerText = IsRemoveEmbeddedFiles.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsRemoveAnnotations");
			xnNew.InnerText = IsRemoveAnnotations.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsDisableHyperlinks");
			xnNew.InnerText = IsDisableHyperlinks.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsOverrideDocumentTitle");
			xnNew.InnerText = IsOverrideDocumentTitle.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsOptimizeResources");
			xnNew.InnerText = IsOptimizeResources.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("ProducerAlt");
			xnNew.InnerText = ProducerAlt;
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("RemovalDictionaryId");
			// Ids are written as strings; the resolved objects are not serialized, only their ids.
			xnNew.InnerText = RemovalDictionaryId.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("ExclusionsDictionaryId");
			xnNew.InnerText = ExclusionsDictionaryId.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("IsExportToDatabase");
			xnNew.InnerText = IsExportToDatabase.ToString();
			xnMain.AppendChild(xnNew);

			xnNew = xml.CreateElement("DatabaseId");
			xnNew.InnerText = DatabaseId.ToString();
			xnMain.AppendChild(xnNew);

			return xnMain;
		}

		public override ISettingsObject LoadFromXml(System.Xml.XmlNode xnMain, bool optional) {
			// Base fields load first. The optional flag is handed to every SettingsLoader call
			// below.
			base.LoadBaseToXml(xnMain);

			// The integer is cast with no range check, so a value that names no member loads as an
			// unnamed enum value and is not rejected here.
			MetadataCleaningType = (MetadataCleaningTypes)SettingsLoader.LoadInteger(xnMain, "MetadataCleaningType", optional);

			MaxDegreeOfParallelism = SettingsLoader.LoadInteger(xnMain, "MaxDegreeOfParallelism", optional);

			Timeout = SettingsLoader.LoadInteger(xnMain, "Timeout", optional);

			IsCleanTitle = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanTitle", optional);

			IsCleanAuthor = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanAuthor", optional);

			IsCleanCreator = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCreator", optional);

			IsCleanDescription = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanDescription", optional);

			IsCleanSubject = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanSubject", optional);

			IsCleanCustomProperties = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCustomProperties", optional);

			IsCleanKeywords = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanKeywords", optional);

			IsCleanCompany = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCompany", optional);

			IsCleanComments = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanComments", optional);

			IsCleanManager = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanManager", optional);

			IsCleanCategory = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCategory", optional);

			IsCleanExifOnImages = SettingsLoader.LoadBoolean(xnMain, "IsCleanExifOnImages", optional);

			IsRemoveEmbeddedFiles = SettingsLoader.LoadBoolean(xnMain, "IsRemoveEmbeddedFiles", optional);

			IsRemoveAnnotations = SettingsLoader.LoadBoolean(xnMain, "IsRemoveAnnotations", optional);

			IsDisableHyperlinks = SettingsLoader.LoadBoolean(xnMain, "IsDisableHyperlinks", optional);

			IsOverrideDocumentTitle = SettingsLoader.LoadBoolean(xnMain, "IsOverrideDocumentTitle", optional);

			IsOptimizeResources = SettingsLoader.LoadBoolean(xnMain, "IsOptimizeResources", optional);

			ProducerAlt = SettingsLoader.LoadString(xnMain, "ProducerAlt", optional);

			// If LoadGuid yields Guid.Empty, the id setter keeps the id this instance already had,
			// so loading into a reused instance does not clear an earlier reference.
			RemovalDictionaryId = SettingsLoader.LoadGuid(xnMain, "RemovalDictionaryId", optional);

			ExclusionsDictionaryId = SettingsLoader.LoadGuid(xnMain, "ExclusionsDictionaryId", optional);

			IsExportToDatabase = SettingsLoader.LoadBoolean(xnMain, "IsExportToDatabase", optional);

			DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", optional);

			// Returns the same instance so the caller can use the loaded profile directly.
			return this;
		}
		public override List<ValidateResult> Validate() {
			// Messages from this class are appended to the list the base validation returns.
			var results = base.Validate();

			// Database resolves through DatabasesCollection, so this catches both an unset
			// DatabaseId and an id that no longer resolves to a RelationalDatabase.
			if (IsExportToDatabase && this.Database == null) {
				results.Add(new ValidateResult("ExportDatabase not set"));
			}
			// For example, Timeout = 0 adds this message, while Timeout = 300 passes.
			if (Timeout <= 0) {
				results.Add(new ValidateResult("Timeout must be greater than 0 s"));
			}

			return results;
		}
		public override void StoreItems() {
			base.StoreItems();

			// Each getter resolves again, and only components that resolve are added; an id with
			// no matching item adds nothing.
			if (this.Database != null) {
				StoredComponents.Add(this.Database);
			}
			if (RemovalDictionary != null) {
				StoredComponents.Add(RemovalDictionary);
			}
			if (ExclusionsDictionary != null) {
				StoredComponents.Add(ExclusionsDictionary);
			}
		}

		public override bool HasComponentId(Guid id) {
			// Called with Guid.Empty, this returns true whenever any of the three references is
			// unset, because unset ids hold Guid.Empty.
			if (DatabaseId.Equals(id)) return true;
			if (RemovalDictionaryId.Equals(id)) return true;
			if (ExclusionsDictionaryId.Equals(id)) return true;
			return false;
		}

		public override void ReplaceComponentId(Guid oldId, Guid newId) {
			// The three checks are independent, so an id used in more than one slot is replaced in
			// each. A newId of Guid.Empty changes nothing, because the id setters ignore it.
			if (DatabaseId.Equals(oldId)) DatabaseId = newId;
			if (RemovalDictionaryId.Equals(oldId)) RemovalDictionaryId = newId;
			if (ExclusionsDictionaryId.Equals(oldId)) ExclusionsDictionaryId = newId;
		}
	}
}
