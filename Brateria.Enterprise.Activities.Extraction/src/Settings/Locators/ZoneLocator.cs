/*
 * Holds the configuration of a zonal extraction locator: a template file, a list of fields, a list
 * of registration fields and an image cleanup profile, and runs it over a batch of documents.
 * Execute clears every field's results, then either hands all fields to the ABBYY engine service
 * or, in marking-only mode, builds one fixed box per field for each document without any
 * recognition. SaveToXml and LoadFromXml persist the settings; on load, each field's Type picks
 * its concrete field class. Validate checks the template and the marking-only limits, and also
 * removes stale ids from group fields. The copy and paste members visit registration fields first,
 * then fields, and track which settings profile ids the locator refers to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System.Threading;
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

[Serializable]
public class ZoneLocator : BaseLocator, IZoneLocator
{
	public override LocatorTypes LocatorType => LocatorTypes.ZoneLocator;
	/// <summary>
	/// Event that can global search for settings by their id. Since ABBYY templates are project specific, we cannot just store the settings id in the locator.
	/// Instead it will store the id of the profile, which will be replaced with a new one that points to the latest version of the profile.
	/// </summary>
	[field: NonSerialized]
	public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;

	[field: NonSerialized]
	public static event Action<SettingsProfile, bool> AddProfileGlobal;

	[field: NonSerialized]
	public static event Action<SettingsProfile> ReplaceProfileGlobal;

	/// <summary>
	/// Initializes a new instance
	/// </summary>
	public ZoneLocator()
	{
		// Both lists are created here so that Execute, LoadFromXml and Validate can clear or
		// enumerate them without null checks; the default region searches only page "1".
		Fields = new List<IZoneLocatorItem>();
		RegistrationFields = new List<IZoneLocatorRegField>();
		Region = new()
		{
			SearchablePages = "1"
		};
	}


	/// <summary>
	/// Gets or sets the template file
	/// </summary>
	public string TemplateFile { get; set; }

	/// <summary>
	/// Gets or sets the export quality to be used in validation. 
	/// </summary>
	public ValidationExportQualities ValidationExportQuality { get; set; }

	/// <summary>
	/// Gets or sets wheter this locator is just for marking zones, not actually performing recognition.
	/// </summary>
	public bool IsZoneMarkingOnly { get; set; }

	/// <summary>
	/// Gets or sets fields in this zone
	/// </summary>
	public List<IZoneLocatorItem> Fields { get; set; }

	/// <summary>
	/// Gets or sets registration fields in this zone
	/// </summary>
	public List<IZoneLocatorRegField> RegistrationFields { get; set; }

	/// <summary>
	/// Gets or sets the id of the image cleanup advanced settings profile to use. Is used during validation process.
	/// </summary>
	public Guid ImageCleanupAdvancedSettingsId { get => imageCleanupAdvancedSettingsId == Guid.Empty ? imageCleanupAdvancedSettingsId = GetImageCleanupAdvancedSettings?.Invoke(imageCleanupAdvancedSettingsId)?.Id ?? Guid.Empty : imageCleanupAdvancedSettingsId; set => imageCleanupAdvancedSettingsId = value; }

	/// <summary>
	/// Gets the image cleanup advanced settings profile to use. Is used during validation process.
	/// </summary>
	public SettingsProfile ImageCleanupAdvancedSettings
	{
		// When a handler is subscribed, the profile is looked up using the raw backing field
		// rather than the lazy id getter. With no handler, it falls back to the first
		// CleanupAdvancedSettings in StoredComponents, which StoreItems adds.
		get
		{
			if (GetImageCleanupAdvancedSettings != null) return GetImageCleanupAdvancedSettings.Invoke(imageCleanupAdvancedSettingsId);
			return StoredComponents?.OfType<CleanupAdvancedSettings>().FirstOrDefault();
		}
	}

	/// <summary>
	/// Guid.Empty means unset. In that case the ImageCleanupAdvancedSettingsId getter asks the
	/// event for Guid.Empty and caches the Id it gets back, or stays Empty if there is no handler
	/// or the handler returns null.
	/// </summary>
	protected Guid imageCleanupAdvancedSettingsId;

	/// <summary>
	/// Runs the regex search with this locator's Patterns, Region and IgnoreEmptyAlternatives, and
	/// keeps only the first item of the returned tuple.
	/// </summary>
	private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
	{
		return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives).Item1;
	}


	/// <summary>
	/// Executes the activity in combination with the base workflow
	/// </summary>
	public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
	{
		// Clear results
		progress.Report(new ProgressMessage("Executing zone locator: " + Name, processId, ProgressTypes.Normal));
		// A null docs list skips everything, including the clearing. Every path returns null,
		// because results are stored on the fields themselves.
		if (docs != null)
		{
			// Results are cleared before each run so that alternatives from an earlier batch don't
			// build up on the same field objects.
			RegistrationFields.ForEach(p => p.Results.Clear());
			Fields.ForEach(p =>
			{
				p.Results.Clear();
				p.OffsetsX.Clear();
				p.OffsetsY.Clear();
			});

			// Only perform actual recognition if not marking zones only
			if (!IsZoneMarkingOnly)
			{
				progress.Report(new ProgressMessage($"Performing zonal recognition on {docs.Count} documents", processId, ProgressTypes.Normal));
				// A new service is created for each call. If the cleanup profile is not a
				// CleanupAdvancedSettings, the as-cast passes null.
				var abbyyService = AbbyyEngineServiceFactory.Create();
				abbyyService.RecognizeZones(docs, Fields, RegistrationFields, docProcess, ImageCleanupAdvancedSettings as CleanupAdvancedSettings, Region, ValidationExportQuality, progress, processId, ct);
			}
			else
			{
				// Marking
				foreach (var field in Fields)
				{

					// One inner list is added per document, so Results[docNum] lines up with
					// docs[docNum]. The region values are divided by 100; for example, LocX 25 and
					// Width 50 become Left 0.25 and Width 0.5.
					for (int docNum = 0; docNum < docs.Count; docNum++)
					{
						field.Results.Add(new List<IAlternative>());
						field.Results.Last().Add(new Alternative()
						{
							Line = new OcrLine()
							{
								Words = [new OcrWord()
								{
									Left = field.Region.LocX / 100.0,
									Top = field.Region.LocY / 100.0,
									Width = field.Region.Width / 100.0,
									Height = field.Region.Height / 100.0
								}]
							}
						});
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Transfer to XML
	/// </summary>
	/// <param name="xml">Root document</param>
	public override XmlElement SaveToXml(XmlDocument xml)
	{
		// Create structure
		XmlElement xnMain = base.SaveToXml(xml);
		// Elements are written by name, and LoadFromXml reads them back by the same names.
		XmlElement xnTemp = xml.CreateElement("TemplateFile");
		xnTemp.InnerText = TemplateFile;
		xnMain.AppendChild(xnTemp);
		xnTemp = xml.CreateElement("IsZoneMarkingOnly");
		xnTemp.InnerText = IsZoneMarkingOnly.ToString();
		xnMain.AppendChild(xnTemp);

		// This goes through the property getter, so an unset id may be resolved through the event
		// before it is written.
		xnTemp = xml.CreateElement("ImageCleanupAdvancedSettingsId");
		xnTemp.InnerText = ImageCleanupAdvancedSettingsId.ToString();
		xnMain.AppendChild(xnTemp);

		xnTemp = xml.CreateElement("ValidationExportQuality");
		// The enum is saved as its integer value, and LoadFromXml casts it back.
		xnTemp.InnerText = ((int)ValidationExportQuality).ToString();
		xnMain.AppendChild(xnTemp);

		// Create structure
		XmlNode xnFields = xml.CreateElement("Fields");
		xnMain.AppendChild(xnFields);
		// Each field writes its own element. The loader later selects Fields/Field and reads each
		// one's Type to rebuild the right class.
		foreach (var field in Fields)
		{
			xnFields.AppendChild(field.SaveToXml(xml));
		}

		// Create structure
		XmlNode xnRegFields = xml.CreateElement("RegistrationFields");
		xnMain.AppendChild(xnRegFields);
		foreach (var field in RegistrationFields)
		{
			xnRegFields.AppendChild(field.SaveToXml(xml));
		}
		return xnMain;
	}

	/// <summary>
	/// Load from XML
	/// </summary>
	/// <param name="xnMain">Root document</param>
	/// <param name="optional">Optional (if true and not found, no more error)</param>
	public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
	{
		// The base settings load first; the locator-specific elements below are read from the same
		// node.
		base.LoadFromXml(xnMain, optional);

		TemplateFile = SettingsLoader.LoadString(xnMain, "TemplateFile", optional);
		IsZoneMarkingOnly = SettingsLoader.LoadBoolean(xnMain, "IsZoneMarkingOnly", optional);
		ImageCleanupAdvancedSettingsId = SettingsLoader.LoadGuid(xnMain, "ImageCleanupAdvancedSettingsId", optional);
		ValidationExportQuality = (ValidationExportQualities)SettingsLoader.LoadInteger(xnMain, "ValidationExportQuality", optional);

		// Fields is cleared before it is filled again, so loading into an existing instance
		// replaces the fields instead of adding to them.
		var xnFields = xnMain.SelectNodes("Fields/Field");
		Fields.Clear();
		foreach (XmlNode xnField in xnFields)
		{
			// An unknown Type value throws and stops the load, leaving Fields only partly filled.
			var iType = (ZoneLocatorFieldTypes)SettingsLoader.LoadInteger(xnField, "Type", optional);
			switch (iType)
			{
				case ZoneLocatorFieldTypes.Omr:
					ZoneLocatorOmrField chk = new ZoneLocatorOmrField();
					Fields.Add(chk.LoadFromXml(xnField, optional));
					break;

				case ZoneLocatorFieldTypes.Text:
					ZoneLocatorTextField txt = new ZoneLocatorTextField();
					Fields.Add(txt.LoadFromXml(xnField, optional));
					break;

				case ZoneLocatorFieldTypes.Barcode:
					ZoneLocatorBarcodeField bar = new ZoneLocatorBarcodeField();
					Fields.Add(bar.LoadFromXml(xnField, optional));
					break;

				case ZoneLocatorFieldTypes.Zone:
					ZoneLocatorZoneField zon = new ZoneLocatorZoneField();
					Fields.Add(zon.LoadFromXml(xnField, optional));
					break;

				case ZoneLocatorFieldTypes.Group:
					ZoneLocatorGroupField gro = new ZoneLocatorGroupField();
					Fields.Add(gro.LoadFromXml(xnField, optional));
					break;

				default:
					throw (new Exception("Unknown zone locator field type: " + iType.ToString()));
			}
		}


		// Make sure there are proper id
		foreach (var field in Fields)
		{
			// Fields saved without an id get a new one, because group FieldIds and the pruning in
			// Validate match fields by Id.
			if (field.Id.Equals(Guid.Empty)) field.Id = Guid.NewGuid();
		}

		var xnRegFields = xnMain.SelectNodes("RegistrationFields/Field");
		RegistrationFields.Clear();
		foreach (XmlNode xnField in xnRegFields)
		{
			ZoneLocatorRegField reg = new ZoneLocatorRegField();
			// Registration fields are not switched on Type; each one is loaded as a
			// ZoneLocatorRegField.
			RegistrationFields.Add(reg.LoadFromXml(xnField, optional) as ZoneLocatorRegField);
		}

		return this;
	}

	/// <summary>
	/// Validation check
	/// </summary>
	public override List<ValidateResult> Validate()
	{
		List<ValidateResult> errors = base.Validate();

		// TemplateFile may be relative; it is resolved against the project before the existence
		// check.
		string realTemplatePath = ProjectsCollection.ParseRelativePath(TemplateFile, ProjectId);
		if (string.IsNullOrWhiteSpace(realTemplatePath) || !File.Exists(realTemplatePath)) errors.Add(new("Template file path not set or cannot be accessed"));
		if (IsZoneMarkingOnly)
		{
			// Marking-only mode produces boxes without recognition, so it allows no registration
			// fields and only Zone-type fields.
			if (RegistrationFields.Any() || Fields.Any(p => p.Type != ZoneLocatorFieldTypes.Zone)) errors.Add(new("When zone marking only is selected, only fixed zones can be used", ValidateResult.Weights.Error));
			// A cleanup profile is accepted in marking-only mode only when it is missing or is the
			// default profile.
			if (ImageCleanupAdvancedSettings != null && !ImageCleanupAdvancedSettings.IsDefault) errors.Add(new("When zone marking only is selected, image cleanup cannot be performed", ValidateResult.Weights.Error));
		}

		// Validate the ocr engine settings for all registration zones
		foreach (var rf in RegistrationFields)
		{
			// Fields are validated with null parent ids, which makes each one check itself on its
			// own.
			errors.AddRange(rf.Validate(null));
		}

		foreach (var rf in Fields)
		{
			errors.AddRange(rf.Validate(null));
		}

		// Remove Guids that are missing
		var fields = Fields.Where(p => p.Type != ZoneLocatorFieldTypes.Group && p.Type != ZoneLocatorFieldTypes.Registration);
		// Validate also changes the data here. Each group drops any id that does not match a field
		// that is neither a group nor a registration field. The loop runs backwards so RemoveAt
		// never shifts indices still to be visited; for example, with [A,B,C] and B missing, i=2
		// keeps C, i=1 removes B and i=0 keeps A.
		foreach (ZoneLocatorGroupField gr in Fields.Where(p => p.Type == ZoneLocatorFieldTypes.Group))
		{
			for (int i = gr.FieldIds.Count - 1; i >= 0; i--)
			{
				if (!fields.Any(p => p.Id == gr.FieldIds[i]))
				{
					gr.FieldIds.RemoveAt(i);
					continue;
				}
			}
		}


		return errors;

	}

	/// <summary>
	/// This yields lazily in a fixed order: base components, then registration fields, then fields.
	/// Each element is cast to ZoneLocatorItem.
	/// </summary>
	public override IEnumerable<IItemsCopyPaste> GetChildComponents()
	{
		foreach (var comp in base.GetChildComponents())
		{
			yield return comp;
		}
		foreach (ZoneLocatorItem regField in RegistrationFields)
		{
			foreach (var comp in regField.GetChildComponents())
			{
				yield return comp;
			}
		}
		foreach (ZoneLocatorItem field in Fields)
		{
			foreach (var comp in field.GetChildComponents())
			{
				yield return comp;
			}
		}
	}

	/// <summary>
	/// Each item stores its own profile first. The cleanup profile is then added to
	/// StoredComponents so the getter's fallback can find it when no handler is subscribed.
	/// </summary>
	public override void StoreItems()
	{
		foreach (ZoneLocatorItem regField in RegistrationFields)
		{
			regField.StoreItems();
		}
		foreach (ZoneLocatorItem field in Fields)
		{
			field.StoreItems();
		}
		// This reads the property once, so the event handler is invoked a single time and the null
		// check and the store act on the same object.
		var cleanupSettings = ImageCleanupAdvancedSettings;
		if (cleanupSettings != null)
		{
			StoredComponents.Add(cleanupSettings);
			cleanupSettings.StoreItems();
		}
	}

	public override void UnStoreItems()
	{
		foreach (ZoneLocatorItem regField in RegistrationFields)
		{
			regField.UnStoreItems();
		}
		foreach (ZoneLocatorItem field in Fields)
		{
			field.UnStoreItems();
		}
	}

	/// <summary>
	/// Passes the paste logic to registration fields before fields, the same order StoreItems uses.
	/// </summary>
	public override void UpdateFromStored(RulePasteLogic logic)
	{
		foreach (ZoneLocatorItem regField in RegistrationFields)
		{
			regField.UpdateFromStored(logic);
		}
		foreach (ZoneLocatorItem field in Fields)
		{
			field.UpdateFromStored(logic);
		}
	}

	/// <summary>
	/// This checks every settings id the locator can refer to: base ids, registration OCR settings,
	/// OMR, text recognition profiles, barcode settings and the cleanup id. It reads through the
	/// lazy getters, so a lookup may resolve an unset id.
	/// </summary>
	public override bool HasComponentId(Guid id)
	{
		if (base.HasComponentId(id))
		{
			return true;
		}

		foreach (var regField in RegistrationFields)
		{
			if (regField.OcrZoneSettingsId.Equals(id))
			{
				return true;
			}
		}
		foreach (var field in Fields)
		{
			if (field is ZoneLocatorOmrField omr)
			{
				if (omr.OmrSettingsId.Equals(id))
				{
					return true;
				}
			}
			if (field is ZoneLocatorTextField txt)
			{
				if (txt.RecognitionProfiles.Any(q => q.SettingsId.Equals(id)))
				{
					return true;
				}
			}
			if (field is ZoneLocatorBarcodeField barcode)
			{
				if (barcode.BarcodeZoneSettingsId.Equals(id))
				{
					return true;
				}
			}
		}

		return ImageCleanupAdvancedSettingsId.Equals(id);
	}

	/// <summary>
	/// This covers the same set of ids as HasComponentId, so any id reported there can be rewritten
	/// here. Group and zone fields hold no settings id in this method.
	/// </summary>
	public override void ReplaceComponentId(Guid oldId, Guid newId)
	{
		base.ReplaceComponentId(oldId, newId);

		if (ImageCleanupAdvancedSettingsId.Equals(oldId))
		{
			ImageCleanupAdvancedSettingsId = newId;
		}

		foreach (var regField in RegistrationFields)
		{
			if (regField.OcrZoneSettingsId.Equals(oldId))
			{
				regField.OcrZoneSettingsId = newId;
			}
		}

		foreach (var field in Fields)
		{
			if (field is ZoneLocatorOmrField omr)
			{
				if (omr.OmrSettingsId.Equals(oldId))
				{
					omr.OmrSettingsId = newId;
				}
			}
			if (field is ZoneLocatorTextField txt)
			{
				// Changing SettingsId while iterating the Where is fine here, because only a
				// property of each profile changes, not the list itself.
				foreach (var settProfile in txt.RecognitionProfiles.Where(q => q.SettingsId.Equals(oldId)))
				{
					settProfile.SettingsId = newId;
				}
			}
			if (field is ZoneLocatorBarcodeField barcode)
			{
				if (barcode.BarcodeZoneSettingsId.Equals(oldId))
				{
					barcode.BarcodeZoneSettingsId = newId;
				}
			}
		}
	}
}
