using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Zone locator field which represents a barcode
/// </summary>
[Serializable]
public class ZoneLocatorBarcodeField : ZoneLocatorItem
{
	/// <summary>
	/// Event that can global search for settings by their id. Since ABBYY templates are project specific, we cannot just store the settings id in the locator.
	/// Instead it will store the id of the profile, which will be replaced with a new one that points to the latest version of the profile.
	/// </summary>
	[field: NonSerialized]
	public static event Func<Guid, BaseRecognitionSettings> GetBarcodeZoneSettings;
	public static event Action<SettingsProfile, bool> AddProfileGlobal;
	public static event Action<SettingsProfile> ReplaceProfileGlobal;

	/// <summary>
	/// The lists are created here because ZoneLocator.Execute clears them without null checks.
	/// </summary>
	public ZoneLocatorBarcodeField()
	{
		Type = ZoneLocatorFieldTypes.Barcode;
		Results = new();
		OffsetsX = new();
		OffsetsY = new();
	}


	/// <summary>
	/// Gets or sets a default value to use if the field is not found.
	/// </summary>
	public string DefaultValue { get; set; }

	/// <summary>
	/// An empty id is resolved once through the handler and cached. If the handler returns null,
	/// the id stays empty and the lookup repeats on every read.
	/// </summary>
	public Guid BarcodeZoneSettingsId { get => _barcodeZoneSettingsId == Guid.Empty ? _barcodeZoneSettingsId = GetBarcodeZoneSettings?.Invoke(_barcodeZoneSettingsId)?.Id ?? Guid.Empty : _barcodeZoneSettingsId; set => _barcodeZoneSettingsId = value; }
	/// <summary>
	/// Calls the handler with the raw backing id, with no lazy resolution.
	/// </summary>
	public SettingsProfile BarcodeZoneSettings => GetBarcodeZoneSettings(_barcodeZoneSettingsId);

	private Guid _barcodeZoneSettingsId = Guid.Empty;


	/// <summary>
	/// Transfer to XML
	/// </summary>
	/// <param name="xml">Root document</param>
	public override XmlElement SaveToXml(XmlDocument xml)
	{
		XmlElement xnMain = base.SaveToXml(xml);

		// Create structure
		XmlElement xnTemp = xml.CreateElement("DefaultValue");
		xnTemp.InnerText = DefaultValue;
		xnMain.AppendChild(xnTemp);

		xnTemp = xml.CreateElement("BarcodeZoneSettingsId");
		// Writes the property, so an id resolved by the lookup is saved.
		xnTemp.InnerText = BarcodeZoneSettingsId.ToString();
		xnMain.AppendChild(xnTemp);

		return xnMain;
	}

	/// <summary>
	/// Load from XML
	/// </summary>
	/// <param name="xnMain">Root document</param>
	/// <param name="optional">Optional (if true and not found, no more error)</param>
	public override IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
	{
		base.LoadFromXml(xnMain, optional);
		DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
		BarcodeZoneSettingsId = SettingsLoader.LoadGuid(xnMain, "BarcodeZoneSettingsId", optional);
		return this;
	}

	/// <summary>
	/// Validation check
	/// </summary>
	/// <param name="ParentIds">Ids of the parents</param>
	public override List<ValidateResult> Validate(List<Guid> ParentIds)
	{
		List<ValidateResult> errors = new List<ValidateResult>();

		// A missing or default barcode profile makes the field unusable, so it is fatal.
		if (BarcodeZoneSettings == null || BarcodeZoneSettings.IsDefault) errors.Add(new("Locator barcode field '" + Name + "' has no barcode profile set", ValidateResult.Weights.Error));
		return errors;
	}

	public override void StoreItems()
	{
		// The profile is kept on the item so a paste can restore it.
		StoredProfile = BarcodeZoneSettings;
		StoredProfile?.StoreItems();
	}
}
