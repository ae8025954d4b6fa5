using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Zone locator field which represents a group of fields
/// </summary>
[Serializable]
public class ZoneLocatorGroupField : ZoneLocatorItem, IZoneLocatorGroupField
{
	public enum ZoneLocatorGroupTypes
	{
		BestOf = 0,
		Concat = 1
	}

	/// <summary>
	/// Initializes a new instance
	/// </summary>
	public ZoneLocatorGroupField()
	{
		Type = ZoneLocatorFieldTypes.Group;
		// The default separator is a comma.
		ConcatSeparator = ",";
		FieldIds = new List<Guid>();
	}

	/// <summary>
	/// Gets or sets the separator string to use when concatenating.
	/// </summary>
	public string ConcatSeparator { get; set; }

	/// <summary>
	/// Gets or sets the ids of the fields to concatenate
	/// </summary>
	public List<Guid> FieldIds { get; set; }


	/// <summary>
	/// Transfer to XML
	/// </summary>
	/// <param name="xml">Root document</param>
	public override XmlElement SaveToXml(XmlDocument xml)
	{
		XmlElement xnMain = base.SaveToXml(xml);

		// Create structure
		XmlElement xnTemp = xml.CreateElement("ConcatSeparator");
		xnTemp.InnerText = ConcatSeparator;
		xnMain.AppendChild(xnTemp);

		xnTemp = xml.CreateElement("FieldIds");
		// Ids are joined with "; ". Loading splits on ';', and Guid parsing ignores the leading
		// space, e.g. "a; b" gives "a" and " b".
		xnTemp.InnerText = string.Join("; ", FieldIds);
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
		ConcatSeparator = SettingsLoader.LoadString(xnMain, "ConcatSeparator", optional);
		string sTemp = SettingsLoader.LoadString(xnMain, "FieldIds", optional);
		// An empty string gives an empty list because of RemoveEmptyEntries; a malformed id
		// throws.
		FieldIds = sTemp.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => new Guid(p)).ToList();
		return this;
	}

	/// <summary>
	/// Validation check
	/// </summary>
	/// <param name="ParentIds">Ids of the parents</param>
	public override List<ValidateResult> Validate(List<Guid> ParentIds)
	{
		List<ValidateResult> errors = new List<ValidateResult>();

		// An empty group is fatal. ZoneLocator.Validate may also empty a group by pruning its ids.
		if (!FieldIds.Any()) errors.Add(new("Locator group field '" + Name + "' has no fields", ValidateResult.Weights.Error));

		return errors;
	}

	/// <summary>
	/// A group references only field ids and no settings profile, so there is nothing to store or
	/// restore.
	/// </summary>
	public override void StoreItems()
	{

	}

	public override void UpdateFromStored(RulePasteLogic logic)
	{
	}
}
