/*
 * Stores one zone-selection field's settings: an Id, a Name, upper and lower confidence thresholds
 * that both start at 50, an initial description value and two extrapolation flags. SaveToXml and
 * LoadFromXml round-trip these values through child elements of a Field element, and
 * IsDefaultSettings reports whether the thresholds, description and flags are still at their
 * starting values. The IItemsCopyPaste members do nothing here: validation yields an empty list,
 * no items are stored or restored, and no child components or ids are reported.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
{
	[Serializable]
	public class ZoneSelectionField : IItemsCopyPaste
	{
		public ZoneSelectionField()
		{
			ValidConfidenceUpper = 50;
			ValidConfidenceLower = 50;
		}

		public Guid Id { get; set; }
		public string Name { get; set; }
		public int ValidConfidenceUpper { get; set; }
		public int ValidConfidenceLower { get; set; }
		public string InitialDescriptionValue { get; set; }
		public bool IsExtrapolateFull { get; set; }
		public bool IsExtrapolateParts { get; set; }
		public bool IsDefaultSettings
		{
			get
			{
				// The double negation means a null, empty or whitespace-only description still
				// counts as default; for example upper 50, lower 50, description "  " and both
				// flags false gives true.
				return ValidConfidenceUpper == 50
					&& ValidConfidenceLower == 50
					&& !(!string.IsNullOrWhiteSpace(InitialDescriptionValue))
					&& !IsExtrapolateFull
					&& !IsExtrapolateParts;
			}
		}

		public IExtractionResult ExtractionResult { get; set; }

		public virtual XmlElement SaveToXml(XmlDocument xml)
		{
			// Uses the fixed name Field whatever the runtime type, and ExtractionResult is not
			// written.
			var xmlMain = xml.CreateElement("Field");
			var xmlNode = xml.CreateElement("Id");
			xmlNode.InnerText = Id.ToString();
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("Name");
			xmlNode.InnerText = Name;
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("ValidConfidenceUpper");
			xmlNode.InnerText = ValidConfidenceUpper.ToString();
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("ValidConfidenceLower");
			xmlNode.InnerText = ValidConfidenceLower.ToString();
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("InitialDescriptionValue");
			xmlNode.InnerText = InitialDescriptionValue;
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("IsExtrapolateFull");
			// Booleans are written with ToString, so they appear as True or False.
			xmlNode.InnerText = IsExtrapolateFull.ToString();
			xmlMain.AppendChild(xmlNode);

			xmlNode = xml.CreateElement("IsExtrapolateParts");
			xmlNode.InnerText = IsExtrapolateParts.ToString();
			xmlMain.AppendChild(xmlNode);

			return xmlMain;
		}

		public virtual ZoneSelectionField LoadFromXml(XmlNode xnMain, bool optional)
		{
			Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
			Name = SettingsLoader.LoadString(xnMain, "Name", optional);
			InitialDescriptionValue = SettingsLoader.LoadString(xnMain, "InitialDescriptionValue", optional);
			// Values are looked up by element name, so reading them in a different order from
			// SaveToXml does not change the result.
			ValidConfidenceUpper = SettingsLoader.LoadInteger(xnMain, "ValidConfidenceUpper", optional);
			ValidConfidenceLower = SettingsLoader.LoadInteger(xnMain, "ValidConfidenceLower", optional);
			IsExtrapolateFull = SettingsLoader.LoadBoolean(xnMain, "IsExtrapolateFull", optional);
			IsExtrapolateParts = SettingsLoader.LoadBoolean(xnMain, "IsExtrapolateParts", optional);

			return this;
		}

		public List<ValidateResult> Validate()
		{
			var results = new List<ValidateResult>();
			return results;
		}

		public void StoreItems()
		{
		}

		public void UnStoreItems()
		{
		}

		public void UpdateFromStored(RulePasteLogic logic)
		{
		}

		public IEnumerable<IItemsCopyPaste> GetChildComponents()
		{
			return Array.Empty<IItemsCopyPaste>();
		}

		public bool HasComponentId(Guid id)
		{
			// Returns false for every id, including this field's own Id.
			return false;
		}

		public void ReplaceComponentId(Guid oldId, Guid newId)
		{
		}
	}
}
