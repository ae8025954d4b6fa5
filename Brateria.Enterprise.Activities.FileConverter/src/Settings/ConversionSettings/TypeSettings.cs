/*
 * Base for per-format conversion settings. It holds spreadsheet layout options, password lists for
 * PDF, Excel, Word and PowerPoint inputs, and ids of an image-cleanup and a compression profile.
 * SaveToXml and LoadFromXml write and read these under a TypeSettings element, encrypting each
 * password list as one ';'-joined string. Profiles are looked up through static events shared by
 * every instance. For copy-paste, StoreItems collects profiles, UpdateFromStored passes them to
 * the global add or replace handlers, and UpdateSettingIds re-points the ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Aspose.Cells;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
/// <summary>
/// XmlInclude lets XmlSerializer handle the listed derived types through this abstract base.
/// </summary>
[Serializable]
[XmlInclude(typeof(PdfSettings))]
[XmlInclude(typeof(JpegSettings))]
[XmlInclude(typeof(TifSettings))]
[XmlInclude(typeof(CsvSettings))]
[XmlInclude(typeof(ScriptSettings))]
public abstract class TypeSettings : IValidate, IItemsCopyPaste
{
	/// <summary>
	/// Backing field used by HasComponentId, ReplaceComponentId and by subclasses that override
	/// CompressionSettingsId.
	/// </summary>
	protected Guid compressionSettingsId;

	protected Guid imageCleanupSettingsId;

	/// <summary>
	/// Profiles captured for copy-paste, read through StoredProfiles, which recreates the list when
	/// it is null.
	/// </summary>
	protected List<SettingsProfile> storedProfiles = new List<SettingsProfile>();

	public static event Func<Guid, CleanupSettings>? GetImageCleanupSettings;

	/// <summary>
	/// UpdateFromStored passes true for Duplicate and false for Keep.
	/// </summary>
	public static event Action<SettingsProfile, bool>? AddProfileGlobal;

	public static event Action<SettingsProfile>? ReplaceProfileGlobal;

	public BaseCompressionSettings? CompressionSettingsStored { get; set; }

	public CleanupSettings? ImageCleanupSettingsStored { get; set; }

	public TypeSettings()
	{
		// Seeds each password list with one empty entry; LoadFromXml re-adds a single empty entry
		// when a list loads empty.
		PdfPassWords = new List<string> { "" };
		ExcelPassWords = new List<string> { "" };
		WordPassWords = new List<string> { "" };
		PptPassWords = new List<string> { "" };
	}

	public ScalingFormats ExcelScalingFormat { get; set; }

	public bool ExcelAutofitColumns { get; set; }

	public bool ExcelDeleteBlankColumns { get; set; }

	public bool ExcelMergeSheets { get; set; }

	public bool ExcelCreateSubDocuments { get; set; }

	public int ExcelThrowErrorBelowA3Scale { get; set; }

	public int ExcelThrowErrorOnMaxPages { get; set; }

	public bool XmlUblToImage { get; set; }

	public List<string> PdfPassWords { get; set; }

	public List<string> ExcelPassWords { get; set; }

	public List<string> WordPassWords { get; set; }

	public List<string> PptPassWords { get; set; }

	/// <summary>
	/// Maps the scaling format to the spreadsheet library's paper size, e.g. A3 gives PaperA3. Any
	/// value outside the five listed throws.
	/// </summary>
	public PaperSizeType ScalingFormatAsposeCells => ExcelScalingFormat switch
	{
		ScalingFormats.A4 => PaperSizeType.PaperA4, 
		ScalingFormats.A3 => PaperSizeType.PaperA3, 
		ScalingFormats.A5 => PaperSizeType.PaperA5, 
		ScalingFormats.Letter => PaperSizeType.PaperLetter, 
		ScalingFormats.Legal => PaperSizeType.PaperLegal, 
		_ => throw new Exception("Invalid ScalingFormatAsposeCells"), 
	};

	/// <summary>
	/// In this class the property keeps its own value, apart from compressionSettingsId;
	/// TifSettings overrides it to use the field.
	/// </summary>
	public virtual Guid CompressionSettingsId { get; set; }

	/// <summary>
	/// Null here; TifSettings overrides it with a real lookup.
	/// </summary>
	public virtual SettingsProfile? CompressionSettings => null;

	public Guid ImageCleanupSettingsId
	{
		get
		{
			// An empty id is resolved by calling the handler with it and caching the returned
			// profile's Id. A null result leaves it empty for the next read. A handler must be
			// subscribed.
			if (imageCleanupSettingsId == Guid.Empty)
			{
				imageCleanupSettingsId = TypeSettings.GetImageCleanupSettings!.Invoke(imageCleanupSettingsId)?.Id ?? Guid.Empty;
			}
			return imageCleanupSettingsId;
		}
		set
		{
			imageCleanupSettingsId = value;
		}
	}

	public virtual SettingsProfile? ImageCleanupSettings
	{
		get
		{
			// Looks up by the field, not the property, so no lazy resolution happens; with no
			// handler, the stored copy is returned.
			Func<Guid, CleanupSettings>? getImageCleanupSettings = TypeSettings.GetImageCleanupSettings;
			if (getImageCleanupSettings != null)
			{
				return getImageCleanupSettings(imageCleanupSettingsId);
			}
			return ImageCleanupSettingsStored;
		}
	}

	public virtual XmlElement SaveToXml(XmlDocument xml)
	{
		XmlElement xmlElement = xml.CreateElement("TypeSettings");
		XmlElement xmlElement2 = xml.CreateElement("ExcelScalingFormat");
		xmlElement2.InnerText = ((int)ExcelScalingFormat).ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ExcelAutofitColumns");
		xmlElement2.InnerText = ExcelAutofitColumns.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ExcelDeleteBlankColumns");
		xmlElement2.InnerText = ExcelDeleteBlankColumns.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ExcelMergeSheets");
		xmlElement2.InnerText = ExcelMergeSheets.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ExcelCreateSubDocuments");
		xmlElement2.InnerText = ExcelCreateSubDocuments.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ExcelThrowErrorBelowA3Scale");
		xmlElement2.InnerText = ExcelThrowErrorBelowA3Scale.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ExcelThrowErrorOnMaxPages");
		xmlElement2.InnerText = ExcelThrowErrorOnMaxPages.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("XmlUblToImage");
		xmlElement2.InnerText = XmlUblToImage.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("CompressionSettingsId");
		xmlElement2.InnerText = CompressionSettingsId.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ImageCleanupSettingsId");
		// Reading ImageCleanupSettingsId may call the cleanup handler, so a resolved id can be
		// written in place of an empty one.
		xmlElement2.InnerText = ImageCleanupSettingsId.ToString();
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("PdfPassWords");
		foreach (string pdfPassWord in PdfPassWords)
		{
			// Joins entries with ';' and no leading separator: ["a", "b"] gives "a;b" and the
			// default [""] gives an empty string. The joined text is then encrypted as one value.
			xmlElement2.InnerText = xmlElement2.InnerText + (string.IsNullOrEmpty(xmlElement2.InnerText) ? "" : ";") + pdfPassWord;
		}
		xmlElement2.InnerText = PasswordEncryptor.EncryptSettingsValue(xmlElement2.InnerText);
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("ExcelPassWords");
		foreach (string excelPassWord in ExcelPassWords)
		{
			xmlElement2.InnerText = xmlElement2.InnerText + (string.IsNullOrEmpty(xmlElement2.InnerText) ? "" : ";") + excelPassWord;
		}
		xmlElement2.InnerText = PasswordEncryptor.EncryptSettingsValue(xmlElement2.InnerText);
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("WordPassWords");
		foreach (string wordPassWord in WordPassWords)
		{
			xmlElement2.InnerText = xmlElement2.InnerText + (string.IsNullOrEmpty(xmlElement2.InnerText) ? "" : ";") + wordPassWord;
		}
		xmlElement2.InnerText = PasswordEncryptor.EncryptSettingsValue(xmlElement2.InnerText);
		xmlElement.AppendChild(xmlElement2);
		xmlElement2 = xml.CreateElement("PptPassWords");
		foreach (string pptPassWord in PptPassWords)
		{
			xmlElement2.InnerText = xmlElement2.InnerText + (string.IsNullOrEmpty(xmlElement2.InnerText) ? "" : ";") + pptPassWord;
		}
		xmlElement2.InnerText = PasswordEncryptor.EncryptSettingsValue(xmlElement2.InnerText);
		xmlElement.AppendChild(xmlElement2);
		return xmlElement;
	}

	public virtual TypeSettings LoadFromXml(XmlNode xn, bool optional)
	{
		ExcelScalingFormat = (ScalingFormats)SettingsLoader.LoadInteger(xn, "ExcelScalingFormat", optional);
		ExcelThrowErrorBelowA3Scale = SettingsLoader.LoadInteger(xn, "ExcelThrowErrorBelowA3Scale", optional);
		ExcelThrowErrorOnMaxPages = SettingsLoader.LoadInteger(xn, "ExcelThrowErrorOnMaxPages", optional);
		ExcelAutofitColumns = SettingsLoader.LoadBoolean(xn, "ExcelAutofitColumns", optional);
		ExcelDeleteBlankColumns = SettingsLoader.LoadBoolean(xn, "ExcelDeleteBlankColumns", optional);
		ExcelMergeSheets = SettingsLoader.LoadBoolean(xn, "ExcelMergeSheets", optional);
		ExcelCreateSubDocuments = SettingsLoader.LoadBoolean(xn, "ExcelCreateSubDocuments", optional);
		XmlUblToImage = SettingsLoader.LoadBoolean(xn, "XmlUblToImage", optional);
		CompressionSettingsId = SettingsLoader.LoadGuid(xn, "CompressionSettingsId", optional);
		// The ImageCleanupSettingsId setter stores the id without any lookup.
		ImageCleanupSettingsId = SettingsLoader.LoadGuid(xn, "ImageCleanupSettingsId", optional);
		PdfPassWords.Clear();
		// Decrypts, then splits on ';' and drops empty pieces: "a;;b" loads as ["a", "b"]. An
		// empty string yields nothing, and the check below re-adds one empty entry. The other
		// three lists follow the same steps.
		string[] array = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xn, "PdfPassWords", optional)).Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string item in array)
		{
			PdfPassWords.Add(item);
		}
		if (!PdfPassWords.Any())
		{
			PdfPassWords.Add("");
		}
		ExcelPassWords.Clear();
		array = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xn, "ExcelPassWords", optional)).Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string item2 in array)
		{
			ExcelPassWords.Add(item2);
		}
		if (!ExcelPassWords.Any())
		{
			ExcelPassWords.Add("");
		}
		WordPassWords.Clear();
		array = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xn, "WordPassWords", optional)).Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string item3 in array)
		{
			WordPassWords.Add(item3);
		}
		if (!WordPassWords.Any())
		{
			WordPassWords.Add("");
		}
		PptPassWords.Clear();
		array = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xn, "PptPassWords", optional)).Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string item4 in array)
		{
			PptPassWords.Add(item4);
		}
		if (!PptPassWords.Any())
		{
			PptPassWords.Add("");
		}
		return this;
	}

	public virtual List<ValidateResult> Validate(List<Guid> parentIds)
	{
		List<ValidateResult> list = new List<ValidateResult>();
		return list;
	}

	public virtual void LoadProfilesToObject()
	{
		// Caches the profile for the current id in ImageCleanupSettingsStored, which
		// ImageCleanupSettings returns when no handler is subscribed. This call itself needs a
		// handler.
		ImageCleanupSettingsStored = TypeSettings.GetImageCleanupSettings!.Invoke(ImageCleanupSettingsId);
	}

	public List<SettingsProfile> StoredProfiles
	{
		get
		{
			if (storedProfiles == null)
			{
				storedProfiles = new List<SettingsProfile>();
			}
			return storedProfiles;
		}
	}

	public virtual void StoreItems()
	{
		// Adds each profile only when it is non-default and not already in the list, so repeated
		// calls add no duplicates.
		if (!ImageCleanupSettings.IsDefault && !StoredProfiles.Contains(ImageCleanupSettings))
		{
			StoredProfiles.Add(ImageCleanupSettings);
		}
		if (!CompressionSettings.IsDefault && !StoredProfiles.Contains(CompressionSettings))
		{
			StoredProfiles.Add(CompressionSettings);
		}
	}

	public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
	{
		// Each stored profile is yielded before its own child components.
		foreach (SettingsProfile p in StoredProfiles)
		{
			yield return p;
			foreach (IItemsCopyPaste item in p.GetChildComponents())
			{
				yield return item;
			}
		}
	}

	public virtual void UnStoreItems()
	{
		StoredProfiles?.Clear();
	}

	public virtual void UpdateFromStored(RulePasteLogic logic)
	{
		if (StoredProfiles == null)
		{
			return;
		}
		// Each stored profile goes to the global add handler (Keep with false, Duplicate with
		// true) or to the replace handler (Overwrite). The handler for the chosen rule must be
		// subscribed.
		foreach (SettingsProfile storedProfile in StoredProfiles)
		{
			switch (logic)
			{
			case RulePasteLogic.Keep:
				TypeSettings.AddProfileGlobal!.Invoke(storedProfile, arg2: false);
				break;
			case RulePasteLogic.Duplicate:
				TypeSettings.AddProfileGlobal!.Invoke(storedProfile, arg2: true);
				break;
			case RulePasteLogic.Overwrite:
				TypeSettings.ReplaceProfileGlobal!.Invoke(storedProfile);
				break;
			}
		}
		// Runs after the handlers, copying the stored profiles' ids back into this object's
		// references.
		UpdateSettingIds();
	}

	public virtual bool HasComponentId(Guid id)
	{
		// True when the id matches either the cleanup or the compression field, compared as
		// stored, with no lookup.
		if (!(imageCleanupSettingsId == id))
		{
			return compressionSettingsId == id;
		}
		return true;
	}

	public virtual void ReplaceComponentId(Guid oldId, Guid newId)
	{
		// Both fields are checked independently, so an old id held by both is replaced in both.
		if (imageCleanupSettingsId == oldId)
		{
			imageCleanupSettingsId = newId;
		}
		if (compressionSettingsId == oldId)
		{
			compressionSettingsId = newId;
		}
	}

	protected virtual void UpdateSettingIds()
	{
		// Takes the Id of the first CleanupSettings and the first BaseCompressionSettings in
		// StoredProfiles; a kind absent from the list leaves its id unchanged. The cleanup id goes
		// to the field, the compression id through the property.
		SettingsProfile? settingsProfile = StoredProfiles.FirstOrDefault((SettingsProfile p) => p is CleanupSettings);
		if (settingsProfile != null)
		{
			imageCleanupSettingsId = settingsProfile.Id;
		}
		settingsProfile = StoredProfiles.FirstOrDefault((SettingsProfile p) => p is BaseCompressionSettings);
		if (settingsProfile != null)
		{
			CompressionSettingsId = settingsProfile.Id;
		}
	}
}
