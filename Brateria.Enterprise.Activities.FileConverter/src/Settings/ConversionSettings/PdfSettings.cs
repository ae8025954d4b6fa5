/*
 * Holds the PDF part of a conversion configuration on top of TypeSettings. It references a PDF
 * export profile by id, can override the image-cleanup profile, and adds that id to the XML form.
 * Profiles are resolved through static events the host subscribes to; when no handler is set, the
 * copies in the Stored properties are used instead. For copy-paste, StoreItems gathers the
 * profiles, UpdateFromStored hands them back, and UpdateSettingIds re-points the ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
[Serializable]
public class PdfSettings : TypeSettings
{
	private Guid _pdfExportSettingsId;

	/// <summary>
	/// Static, so one handler serves every instance: given an id, it returns the matching PDF
	/// export profile.
	/// </summary>
	public static event Func<Guid, PdfExportSettings>? GetPdfExportSettings;

	public PdfExportSettings? PdfExportSettingsStored { get; set; }

	public CleanupSettings? ImageCleanupSettingsPdf { get; set; }

	/// <summary>
	/// A set ImageCleanupSettingsPdf wins over the base lookup by id.
	/// </summary>
	public override SettingsProfile? ImageCleanupSettings
	{
		get
		{
			CleanupSettings? imageCleanupSettingsPdf = ImageCleanupSettingsPdf;
			if (imageCleanupSettingsPdf != null)
			{
				return imageCleanupSettingsPdf;
			}
			return base.ImageCleanupSettings;
		}
	}

	public Guid PdfExportSettingsId
	{
		get
		{
			// An unset id is resolved by calling the handler with the empty id and caching the Id
			// of the profile it returns. A null result leaves the id empty, so the handler is
			// asked again on the next read. A handler must be subscribed before this getter runs.
			if (_pdfExportSettingsId == Guid.Empty)
			{
				_pdfExportSettingsId = GetPdfExportSettings!.Invoke(_pdfExportSettingsId)?.Id ?? Guid.Empty;
			}
			return _pdfExportSettingsId;
		}
		set
		{
			_pdfExportSettingsId = value;
		}
	}

	public SettingsProfile? PdfExportSettings
	{
		get
		{
			// Reads the field rather than PdfExportSettingsId, so this lookup never triggers the
			// lazy resolution above.
			Func<Guid, PdfExportSettings>? getPdfExportSettings = GetPdfExportSettings;
			if (getPdfExportSettings != null)
			{
				return getPdfExportSettings(_pdfExportSettingsId);
			}
			return PdfExportSettingsStored;
		}
	}

	public PdfComplianceFormats PdfComplianceFormat
	{
		get
		{
			// Each PdfExportSettings read calls the handler again. A missing or default profile
			// yields None; otherwise the format comes from the profile's type settings.
			if (PdfExportSettings != null && !PdfExportSettings.IsDefault)
			{
				return (PdfExportSettings as PdfExportSettings)!.PdfExportTypeSettings.PdfComplianceFormat;
			}
			return PdfComplianceFormats.None;
		}
	}

	public override XmlElement SaveToXml(XmlDocument xml)
	{
		XmlElement xmlElement = base.SaveToXml(xml);
		XmlElement xmlElement2 = xml.CreateElement("PdfExportSettingsId");
		// Reading the property here can resolve and cache an id, so an unset id may be saved as
		// the resolved one.
		xmlElement2.InnerText = PdfExportSettingsId.ToString();
		xmlElement.AppendChild(xmlElement2);
		return xmlElement;
	}

	public override TypeSettings LoadFromXml(XmlNode xn, bool optional)
	{
		base.LoadFromXml(xn, optional);
		PdfExportSettingsId = SettingsLoader.LoadGuid(xn, "PdfExportSettingsId", optional);
		return this;
	}

	public override List<ValidateResult> Validate(List<Guid> parentIds)
	{
		List<ValidateResult> list = new List<ValidateResult>();
		PdfExportSettings? pdfExportSettings = PdfExportSettings as PdfExportSettings;
		// Only a non-default profile of the Abbyy export type is checked, and the profile must be
		// non-null at this point.
		if (pdfExportSettings!.PdfExportType == PdfExportTypes.Abbyy && !((SettingsProfile)pdfExportSettings).IsDefault)
		{
			if (!ImageCleanupSettings.IsDefault)
			{
				list.Add(new ValidateResult("When using ABBYY pdf export, imagecleanup cannot be used. Please set to disabled", ValidateResult.Weights.Error));
			}
			// SearchablePages is compared as the exact string "1-N"; any other text adds an error.
			if (!((BaseRecognitionSettings)(pdfExportSettings.PdfExportTypeSettings.OcrSettings as OcrSettings)!).Region.SearchablePages.Equals("1-N"))
			{
				list.Add(new ValidateResult("When using ABBYY pdf export with OCR, the OCR settings region must be set to all pages (1-N)", ValidateResult.Weights.Error));
			}
		}
		return list;
	}

	public override void LoadProfilesToObject()
	{
		base.LoadProfilesToObject();
		PdfExportSettingsStored = GetPdfExportSettings!.Invoke(PdfExportSettingsId);
	}

	/// <summary>
	/// Replaces the base behaviour. It adds the cleanup and PDF export profiles when they are
	/// non-default and not yet present. The export profile stores its own items only when it is
	/// first added.
	/// </summary>
	public override void StoreItems()
	{
		if (!ImageCleanupSettings.IsDefault && !base.StoredProfiles.Contains(ImageCleanupSettings))
		{
			base.StoredProfiles.Add(ImageCleanupSettings);
		}
		if (!PdfExportSettings.IsDefault && !base.StoredProfiles.Contains(PdfExportSettings))
		{
			base.StoredProfiles.Add(PdfExportSettings);
			PdfExportSettings.StoreItems();
		}
	}

	public override IEnumerable<IItemsCopyPaste> GetChildComponents()
	{
		// Yields each stored profile followed by its children, then the export profile's children.
		foreach (SettingsProfile p in base.StoredProfiles)
		{
			yield return p;
			foreach (IItemsCopyPaste itemsCopyPaste in p.GetChildComponents())
			{
				yield return itemsCopyPaste;
			}
		}
		foreach (IItemsCopyPaste childComponent in PdfExportSettings.GetChildComponents())
		{
			yield return childComponent;
		}
	}

	protected override void UpdateSettingIds()
	{
		base.UpdateSettingIds();
		// After the base pass, the first stored cleanup and PDF export profiles supply the ids; a
		// kind absent from the list leaves its id unchanged.
		SettingsProfile settingsProfile = base.StoredProfiles.FirstOrDefault((SettingsProfile p) => p is CleanupSettings);
		if (settingsProfile != null)
		{
			ImageCleanupSettingsId = settingsProfile.Id;
		}
		settingsProfile = base.StoredProfiles.FirstOrDefault((SettingsProfile p) => p is PdfExportSettings);
		if (settingsProfile != null)
		{
			PdfExportSettingsId = settingsProfile.Id;
		}
	}

	public override void UnStoreItems()
	{
		base.UnStoreItems();
		PdfExportSettings.UnStoreItems();
	}

	public override void UpdateFromStored(RulePasteLogic logic)
	{
		base.UpdateFromStored(logic);
		PdfExportSettings.UpdateFromStored(logic);
	}

	public override void ReplaceComponentId(Guid oldId, Guid newId)
	{
		base.ReplaceComponentId(oldId, newId);
		// Uses the field directly, so no lookup handler is called.
		if (_pdfExportSettingsId == oldId)
		{
			_pdfExportSettingsId = newId;
		}
	}

	public override bool HasComponentId(Guid id)
	{
		if (base.HasComponentId(id))
		{
			return true;
		}
		return _pdfExportSettingsId == id;
	}
}
