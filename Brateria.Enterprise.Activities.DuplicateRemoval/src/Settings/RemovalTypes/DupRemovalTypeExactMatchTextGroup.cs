/*
 * Settings for text-cleanup exact matching within a group, which add a required GroupName to the
 * base settings. Save writes the base XML, then a GroupName child, and Load reads them back in the
 * same order. Validate adds an error when the name is empty or whitespace.
 */
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes
{
	[Serializable]
	public class DupRemovalTypeExactMatchTextGroup : DupRemovalTypeBase
	{
		public DupRemovalTypeExactMatchTextGroup()
		{
			GroupName = "";
		}

		public string GroupName { get; set; }

		public override XmlElement SaveToXml(XmlDocument xml)
		{
			var result = base.SaveToXml(xml);
			var g = xml.CreateElement("GroupName");
			// A null name is written as an empty element, so the node is still present on reload.
			g.InnerText = GroupName ?? "";
			result.AppendChild(g);
			return result;
		}

		public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);
			var g = SettingsLoader.LoadString(xnMain, "GroupName", optional);
			// A missing element becomes "", so GroupName is never null after loading.
			GroupName = g ?? "";
			return this;
		}

		public override List<ValidateResult> Validate()
		{
			var result = base.Validate();
			if (string.IsNullOrWhiteSpace(GroupName))
			{
				result.Add(new ValidateResult("Group name is required for exact match text group duplicate removal", ValidateResult.Weights.Error));
			}
			return result;
		}
	}
}
